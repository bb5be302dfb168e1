/*
 * Tests SessionService on a fresh test store. The first test checks what CreateNewSession fills in
 * when given a product name, when the user has a default instrument, and when given no product
 * name. The second test checks how updates published by others reach the service's two events.
 * Each service shares the store's log, publisher and authorization. Building the TestStore first
 * points the Repository at the test's own file, so the instruments added here go into that file.
 */
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Tests
{
    public class SessionServiceTests
    {
        [Fact]
        public void NewSessionGetsTheDefaultInstrumentOfItsProduct()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.CreateSession);
            // U1 and U2 get the same instrument type code and G1 a different one, so the product
            // name alone cannot choose between U1 and U2.
            foreach (var instrument in new[] { ("U1", (short)202), ("U2", (short)202), ("G1", (short)101) })
            {
                Repository.Instance.AddInstrument(new Instrument { Id = Guid.NewGuid(), SerialNumber = instrument.Item1, InstrumentType = InstrumentIdentification.GetInstrumentType(instrument.Item2) });
            }

            // The user's default settles that choice, which is why the session below is expected
            // to get U2 rather than U1.
            Repository.Instance.SetUserDefaultInstrument(store.User.Sid, "U2");
            var service = new SessionService(store.Log, store.Publisher, store.Authorization);

            var session = service.CreateNewSession("MultiskanSkyUsb");
            Assert.Equal("New session", session.Name);
            Assert.Equal(SessionState.Temporary, session.State);
            Assert.Same(store.User, session.User);
            Assert.Equal("U2", session.Instrument.SerialNumber);
            Assert.NotNull(session.PlateLayout);
            Assert.NotNull(session.Protocol);

            Assert.Equal("G1", service.CreateNewSession("MultiskanGoHid").Instrument.SerialNumber);

            // With no product name, the session gets neither an instrument nor a plate layout.
            var plain = service.CreateNewSession();
            Assert.Null(plain.Instrument);
            Assert.Null(plain.PlateLayout);
        }

        [Fact]
        public void UpdatesFromAnotherSenderFireByState()
        {
            var store = new TestStore();
            var service = new SessionService(store.Log, store.Publisher, store.Authorization);
            var temporary = new List<Session>();
            var final = new List<Session>();
            service.TemporarySessionUpdated += (s, e) => temporary.Add(e);
            service.SessionUpdated += (s, e) => final.Add(e);
            var first = new Session { Id = Guid.NewGuid() };
            var second = new Session { Id = Guid.NewGuid() };

            store.Publisher.Publish(new SessionUpdatedEvent { Sender = this, Session = first, State = SessionUpdateState.Temporary });
            store.Publisher.Publish(new SessionUpdatedEvent { Sender = this, Session = second, State = SessionUpdateState.Final });
            // The same update sent by the service itself must be ignored; otherwise second would
            // appear twice in final.
            store.Publisher.Publish(new SessionUpdatedEvent { Sender = service, Session = second, State = SessionUpdateState.Final });

            Assert.Equal(new[] { first }, temporary);
            Assert.Equal(new[] { second }, final);
        }
    }
}
