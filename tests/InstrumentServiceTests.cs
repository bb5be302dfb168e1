/*
 * Drives InstrumentService the way its caller builds it, on simulated instruments that a
 * SimulatedInstrumentPoller plugs in and pulls out. Bench wires one SimulatedEngineCreator into
 * both the poller and the service, so tests can reach the engine the service made for a serial and
 * set its handshake or connection behaviour. Bench records every InstrumentInfoUpdate under a lock
 * because updates arrive from service threads while tests poll them. Tests wait with Bench.Until
 * rather than fixed sleeps and check state through AvailableInstruments, the storage locks in
 * Repository.Instance and the events the service raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Stubs;
using Xunit;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// An instrument service built as its caller builds it, on simulated instruments.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        /// <summary>
        /// Product name that Bench and the tests pass to the poller for every instrument they plug
        /// in.
        /// </summary>
        public const string Product = "MultiskanSkyUsb";

        /// <summary>
        /// Each engine's action worker blocks a pool thread for good (disposing the service does not
        /// end it), so the pool gets room for the workers that earlier tests leave behind.
        /// </summary>
        static Bench()
        {
            // Raising the pool's minimum to 100 lets it start a thread at once for each new
            // blocking worker instead of adding threads slowly under load.
            ThreadPool.SetMinThreads(100, 100);
        }

        public Bench()
        {
            // Store and Creator are set by their property initializers before this constructor
            // body runs, so they already exist here.
            Poller = new SimulatedInstrumentPoller(Creator);
            // The poller and the service share Creator, so Creator.GetEngine returns the engine
            // this service made for a serial.
            Service = new InstrumentService(Poller, Creator, Store.Log, Store.Publisher, Store.Authorization, new Dictionary<string, string>());
            Service.InstrumentInfoUpdate += (s, e) =>
            {
                // Updates is both written on service threads and read by UpdatesOf, so both sides
                // lock the same list.
                lock (Updates)
                {
                    // A copy is stored rather than the live object, so later changes to the
                    // instrument cannot alter what was recorded for each update.
                    Updates.Add(e.Instrument.Copy(false));
                }
            };
        }

        public TestStore Store { get; } = new TestStore();

        public SimulatedEngineCreator Creator { get; } = new SimulatedEngineCreator();

        public SimulatedInstrumentPoller Poller { get; }

        public InstrumentService Service { get; }

        public List<InstrumentInfo> Updates { get; } = new List<InstrumentInfo>();

        public static void Until(Func<bool> condition)
        {
            // SpinUntil returns false after 5000 ms, so a condition that never holds fails the
            // test instead of hanging it.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        public InstrumentState? StateOf(string serial)
        {
            // Returns null when the serial is no longer listed, which is how tests detect that a
            // pulled instrument has left the list.
            return Service.AvailableInstruments.FirstOrDefault(i => i.SerialNumber == serial)?.State;
        }

        public int UpdatesOf(string serial, InstrumentState state)
        {
            lock (Updates)
            {
                return Updates.Count(u => u.SerialNumber == serial && u.State == state);
            }
        }

        /// <summary>
        /// Plugs the instruments in and waits until the service has set each one up (the handshake's
        /// update and the one after the engine is made).
        /// </summary>
        public void Plug(params string[] serials)
        {
            foreach (var serial in serials)
            {
                Poller.Plug(serial, Product);
            }

            // All instruments are plugged before any wait, so their set-up can run at the same
            // time.
            foreach (var serial in serials)
            {
                Until(() => UpdatesOf(serial, InstrumentState.Initialized) >= 2);
            }
        }

        public void Dispose()
        {
            // The service is disposed before the poller, so it shuts its engines down while the
            // poller is still running.
            Service.Dispose();
            Poller.Dispose();
        }
    }

    public class InstrumentServiceTests
    {
        [Fact]
        public void PluggedInstrumentGetsAnEngineIsStoredAndListedAsInitialized()
        {
            using (var bench = new Bench())
            {
                bench.Plug("SN1");

                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SN1"));
                Assert.True(bench.Service.HasEngine("SN1"));
                // The engine the service made is the one the shared creator hands back, and it is
                // left connected after set-up.
                Assert.True(bench.Creator.GetEngine("SN1").IsConnected());
                var stored = bench.Service.GetInstrument("SN1");
                Assert.Equal("Multiskan Sky USB SN1", stored.Name);
                Assert.Equal(202, stored.InstrumentType.ProductId);
                // The listed instrument reports USB as its communication protocol.
                Assert.Equal("USB", bench.Service.AvailableInstruments.Single().CommProtocol);
            }
        }

        [Fact]
        public void StoredInstrumentsAreAddedListedRenamedAndRemoved()
        {
            using (var bench = new Bench())
            {
                var service = bench.Service;
                var type = InstrumentIdentification.GetInstrumentType(101);
                // The identifier is cleared before storing; the assertion below shows it is filled
                // in again when the instrument is read back.
                type.Identifier = null;
                service.ManualAddInstrument(new Instrument { Id = Guid.NewGuid(), SerialNumber = "M1", InstrumentType = type });
                // A snapshot record is added without the manual-add path and is hidden from the
                // default listing.
                service.AddInstrument(new Instrument { Id = Guid.NewGuid(), SerialNumber = "SNAP", IsSnapshot = true, InstrumentType = type });
                // Adding a second manual record with serial M1 throws; Assert.Throws requires the
                // exact type Exception, not a subclass.
                Assert.Throws<Exception>(() => service.ManualAddInstrument(new Instrument { SerialNumber = "M1", InstrumentType = type }));

                Assert.Equal("MSGO", service.GetInstrument("M1").InstrumentType.Identifier);
                Assert.Equal(new[] { "M1" }, service.GetInstruments().Select(i => i.SerialNumber));
                // With these arguments the listing also includes the snapshot record, giving two
                // instruments.
                Assert.Equal(2, service.GetInstruments(false, true).Count());

                var updated = new List<Instrument>();
                service.InstrumentUpdated += (s, i) => updated.Add(i);
                service.RenameInstrument("M1", "Bench reader");
                // Waiting with Until means the test still passes if InstrumentUpdated is raised on
                // another thread.
                Bench.Until(() => updated.Count == 1);
                Assert.Equal("Bench reader", updated[0].Name);

                var changed = service.GetInstrument("M1");
                changed.MajorVersion = 3;
                // The changed record is written back, and reading it again shows MajorVersion 3
                // was stored.
                Assert.True(service.UpdateInstrument(changed, false));
                Assert.Equal(3, service.GetInstrument("M1").MajorVersion);

                service.RemoveInstrument("M1");
                Assert.False(service.IsInstrumentInDB("M1"));
            }
        }

        [Fact]
        public void ConnectionsTakeAndReleaseStorageLocks()
        {
            using (var bench = new Bench())
            {
                var service = bench.Service;
                bench.Plug("SN1");
                var first = bench.Creator.GetEngine("SN1");

                // Closing keeps the instrument listed but moves it to Connected and disconnects
                // its engine.
                Assert.True(service.CloseConnection("SN1", true));
                Assert.Equal(InstrumentState.Connected, bench.StateOf("SN1"));
                Assert.False(first.IsConnected());
                Assert.True(service.InitializeConnection("SN1"));
                // Initializing a real instrument's connection takes a storage lock on its serial;
                // closing it releases the lock again.
                Assert.True(Repository.Instance.IsLockedInstrument("SN1"));
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SN1"));

                // Asking for the existing engine with true returns the same engine and marks the
                // instrument Busy until ReleaseEngine is called.
                Assert.Same(first, service.GetExistingEngine("SN1", true));
                Assert.Equal(InstrumentState.Busy, bench.StateOf("SN1"));
                Assert.True(service.ReleaseEngine("SN1"));
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SN1"));

                Assert.True(service.CloseConnection("SN1", true));
                Assert.False(Repository.Instance.IsLockedInstrument("SN1"));
                // Making this engine fail its handshake shows that a failed initialize takes no
                // lock and leaves the state HandshakeFailed.
                first.FailHandshake = true;
                Assert.False(service.InitializeConnection("SN1"));
                Assert.False(Repository.Instance.IsLockedInstrument("SN1"));
                Assert.Equal(InstrumentState.HandshakeFailed, bench.StateOf("SN1"));
                // An unknown serial gives null or false from each call rather than throwing.
                Assert.Null(service.GetExistingEngine("XX"));
                Assert.False(service.ReleaseEngine("XX"));
                Assert.False(service.HasEngine("XX"));

                // Reconnection drops the instrument and the poller finds it again after the ignore time.
                service.TryInstrumentReconnection("SN1");
                Assert.True(first.IsDisposed);
                Bench.Until(() => bench.Creator.GetEngine("SN1") != first && bench.StateOf("SN1") == InstrumentState.Initialized);
            }
        }

        [Fact]
        public void SimulatorRecordConnectsWithoutStorageLock()
        {
            using (var bench = new Bench())
            {
                var service = bench.Service;
                service.AddInstrument(new Instrument { Id = Guid.NewGuid(), SerialNumber = "SIM1", IsSimulator = true, InstrumentType = InstrumentIdentification.GetInstrumentType(201) });

                // ConnectSimulator fails for a serial with no simulator record.
                Assert.False(service.ConnectSimulator("SN9"));
                Assert.True(service.ConnectSimulator("SIM1"));
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SIM1"));
                Assert.True(service.CloseConnection("SIM1", true));
                Assert.True(service.InitializeConnection("SIM1"));
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SIM1"));
                // Connecting a simulator record takes no storage lock, unlike the plugged
                // instrument above.
                Assert.False(Repository.Instance.IsLockedInstrument("SIM1"));
                Assert.True(service.GetInstrument("SIM1").IsSimulator);
            }
        }

        [Fact]
        public void ProcedureMakesTheInstrumentBusyUntilItCompletes()
        {
            using (var bench = new Bench())
            {
                bench.Plug("SN1");
                var statuses = new List<InstrumentProcedureStatus>();
                bench.Service.InstrumentProcedure += (s, e) => statuses.Add(e.Status);

                // The call returns true when the procedure starts; completion is reported later
                // through InstrumentProcedure events.
                Assert.True(bench.Service.ExecuteInstrumentProcedure("SN1", new SimulatedProcedure(InstrumentAsyncProcedures.Shake)));

                Bench.Until(() => statuses.Count == 2);
                Assert.Equal(new[] { InstrumentProcedureStatus.Started, InstrumentProcedureStatus.Complete }, statuses);
                // The instrument passes through Busy while the procedure runs and returns to
                // Initialized when it completes.
                Assert.NotEqual(0, bench.UpdatesOf("SN1", InstrumentState.Busy));
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SN1"));
            }
        }

        [Fact]
        public void FailedHandshakeReportsHandshakeFailAndLeavesNoEngine()
        {
            using (var bench = new Bench())
            {
                var errors = new List<CommunicationMessageEventArgs>();
                bench.Service.InstrumentError += (s, e) => errors.Add(e);
                // Setting the creator's flag makes every engine it creates from now on fail the
                // handshake.
                bench.Creator.FailHandshake = true;
                bench.Poller.Plug("F1", Bench.Product);

                // The error and the disposal of the failed engine can arrive in either order, so
                // both are awaited together.
                Bench.Until(() => errors.Count == 1 && bench.Creator.GetEngine("F1").IsDisposed);
                Assert.Equal(CommunicationMessageType.HandshakeFail, errors[0].Type);
                Assert.Equal("Error 12: No answer to the handshake.", errors[0].Message);
                Assert.True(errors[0].IsPopup);
                Assert.Equal(InstrumentState.HandshakeFailed, bench.StateOf("F1"));
                // An instrument whose handshake failed stays listed as HandshakeFailed but is not
                // added to the database.
                Assert.False(bench.Service.IsInstrumentInDB("F1"));
            }
        }

        [Fact]
        public void InstrumentWhoseConnectionFailedWorksOnceItIsSeenAgain()
        {
            using (var bench = new Bench())
            {
                // With connections refused, the first engine made for R1 is disposed.
                bench.Creator.RefuseConnection = true;
                bench.Poller.Plug("R1", Bench.Product);
                Bench.Until(() => bench.Creator.GetEngine("R1")?.IsDisposed == true);

                bench.Creator.RefuseConnection = false;
                // Once connections are allowed again, the poller's next sighting of R1 gets it
                // initialized without a new plug.
                Bench.Until(() => bench.StateOf("R1") == InstrumentState.Initialized);
                // Running the procedure on a separate task with a 5-second wait turns a blocked
                // call into a test failure rather than a hang.
                var shake = Task.Run(() => bench.Service.ExecuteInstrumentProcedure("R1", new SimulatedProcedure(InstrumentAsyncProcedures.Shake)));
                Assert.True(shake.Wait(5000) && shake.Result);
            }
        }

        [Fact]
        public void LostInstrumentIsUnlockedAndLeavesTheList()
        {
            using (var bench = new Bench())
            {
                bench.Plug("SN1", "SN2");
                // The lock is taken by hand to show that losing the instrument also releases locks
                // it did not take itself.
                Repository.Instance.LockInstrument("SN1");

                bench.Poller.Pull("SN1");

                // Pulling the instrument removes it from the list, releases its lock and
                // disconnects its engine, while SN2 stays listed.
                Bench.Until(() => bench.StateOf("SN1") == null);
                Assert.False(Repository.Instance.IsLockedInstrument("SN1"));
                Assert.False(bench.Creator.GetEngine("SN1").IsConnected());
                Assert.Equal(new[] { "SN2" }, bench.Service.AvailableInstruments.Select(i => i.SerialNumber));
            }
        }

        [Fact]
        public void LockedInstrumentGetsItsEngineOnceTheLockIsGone()
        {
            using (var bench = new Bench())
            {
                // A lock taken before the plug makes the instrument show as Locked with exactly
                // one such update and no engine.
                Repository.Instance.LockInstrument("L1");
                bench.Poller.Plug("L1", Bench.Product);
                Bench.Until(() => bench.UpdatesOf("L1", InstrumentState.Locked) == 1);
                Assert.Equal(InstrumentState.Locked, bench.StateOf("L1"));
                Assert.False(bench.Service.HasEngine("L1"));

                // A lock check while the lock is still held must not create an engine; the 100 ms
                // sleep gives the check time to run before the assertion.
                bench.Store.Publisher.Publish(new CheckLockedInstrumentsEvent());
                Thread.Sleep(100);
                Assert.False(bench.Service.HasEngine("L1"));

                // The log switch is turned on before the engine exists, so the check below shows a
                // new engine takes the current setting.
                bench.Service.SetGenerateInstrumentCommunicationsLog(true);
                Repository.Instance.UnlockInstrument("L1");
                // Two lock checks are published in a row; the Same assertion at the end expects
                // the creator still to hand back this one engine.
                bench.Store.Publisher.Publish(new CheckLockedInstrumentsEvent());
                bench.Store.Publisher.Publish(new CheckLockedInstrumentsEvent());
                Bench.Until(() => bench.StateOf("L1") == InstrumentState.Initialized);
                var engine = bench.Creator.GetEngine("L1");
                Assert.True(engine.IsConnected());
                Assert.True(engine.GenerateCommunicationsLog);
                // The instrument is written to the database only after it is initialized, and
                // possibly later, so this is awaited separately.
                Bench.Until(() => bench.Service.IsInstrumentInDB("L1"));

                var statuses = new List<InstrumentProcedureStatus>();
                bench.Service.InstrumentProcedure += (s, e) => statuses.Add(e.Status);
                Assert.True(bench.Service.ExecuteInstrumentProcedure("L1", new SimulatedProcedure(InstrumentAsyncProcedures.Shake)));
                Bench.Until(() => statuses.Count == 2);
                Assert.True(bench.Service.CloseConnection("L1", true));
                Assert.Same(engine, bench.Creator.GetEngine("L1"));
            }
        }

        [Fact]
        public void LockWrittenByAnotherProcessIsSeenAndKeptUntilItIsReleased()
        {
            using (var bench = new Bench())
            {
                bench.Plug("SN1");
                Action<Action<JsonArray>> otherProcess = edit =>
                {
                    // Rewrites the store file directly, as another process would, editing only the
                    // InstrumentLocks array.
                    var store = JsonNode.Parse(File.ReadAllText(bench.Store.Path));
                    edit(store["InstrumentLocks"].AsArray());
                    File.WriteAllText(bench.Store.Path, store.ToJsonString());
                };

                otherProcess(locks => locks.Add("L1"));
                bench.Poller.Plug("L1", Bench.Product);
                // The service reads the lock that another process wrote to the file when L1 is
                // plugged.
                Bench.Until(() => bench.StateOf("L1") == InstrumentState.Locked);
                Assert.True(bench.Service.CloseConnection("SN1", true));
                // Closing SN1 rewrites the store to release SN1's lock, and the file still holds
                // L1's lock afterwards.
                Assert.Contains("L1", File.ReadAllText(bench.Store.Path));

                otherProcess(locks => locks.Remove(locks.First(l => (string)l == "L1")));
                // After the other process removes the lock from the file, one lock check is enough
                // for L1 to be initialized.
                bench.Store.Publisher.Publish(new CheckLockedInstrumentsEvent());
                Bench.Until(() => bench.StateOf("L1") == InstrumentState.Initialized);
            }
        }

        [Fact]
        public void UnpluggingARemovedInstrumentIsReportedAsALoss()
        {
            using (var bench = new Bench())
            {
                bench.Plug("SN1");
                // The stored record is removed while the instrument is still plugged in.
                bench.Service.RemoveInstrument("SN1");

                bench.Poller.Pull("SN1");

                // Pulling it is still reported as one ConnectionLost update, and the instrument
                // leaves the available list.
                Bench.Until(() => bench.UpdatesOf("SN1", InstrumentState.ConnectionLost) == 1);
                Assert.Empty(bench.Service.AvailableInstruments);
            }
        }

        [Fact]
        public void DisposeShutsTheEnginesDown()
        {
            // No using block here, so the service can be disposed on its own and its engines
            // checked before the poller is disposed.
            var bench = new Bench();
            bench.Plug("SN1", "SN2");

            bench.Service.Dispose();

            Assert.False(bench.Creator.GetEngine("SN1").IsConnected());
            Assert.False(bench.Creator.GetEngine("SN2").IsConnected());
            bench.Poller.Dispose();
        }

        [Fact]
        public void LogSwitchErrorTextsAndAbortReachTheInstruments()
        {
            using (var bench = new Bench())
            {
                var service = bench.Service;
                bench.Plug("SN1", "SN2");

                // The switch reaches every existing engine, and SN3, plugged afterwards, gets it
                // as well.
                service.SetGenerateInstrumentCommunicationsLog(true);
                Assert.True(bench.Creator.GetEngine("SN1").GenerateCommunicationsLog);
                Assert.True(bench.Creator.GetEngine("SN2").GenerateCommunicationsLog);
                bench.Plug("SN3");
                Assert.True(bench.Creator.GetEngine("SN3").GenerateCommunicationsLog);
                // A log line starting with SN3's serial is expected among the store's error lines
                // after SN3 is set up.
                Assert.Contains(bench.Store.Log.Lines, l => l.StartsWith("Error: SN3;"));

                // Each code is translated by the instrument it came from, and the text keeps the
                // code number in its prefix.
                Assert.Equal("Warning 7: Plate carrier jammed.", service.GetTranslatedErrorMessage("SN1", 7));
                Assert.Equal("Error 21: Incubator over temperature.", service.GetTranslatedErrorMessage("SN2", 21, false, true));

                var statuses = new List<InstrumentProcedureStatus>();
                service.InstrumentProcedure += (s, e) =>
                {
                    statuses.Add(e.Status);
                    if (e.Status == InstrumentProcedureStatus.Started)
                    {
                        // Abort is called from inside the Started handler, so the procedure is
                        // stopped while it runs and its next status is Aborted rather than
                        // Complete.
                        service.Abort("SN1");
                    }
                };
                service.ExecuteInstrumentProcedure("SN1", new SimulatedProcedure(InstrumentAsyncProcedures.Shake));
                Bench.Until(() => statuses.Count == 2);
                Assert.Equal(InstrumentProcedureStatus.Aborted, statuses[1]);
                // After the abort the instrument returns to Initialized, as it does after a
                // completed procedure.
                Assert.Equal(InstrumentState.Initialized, bench.StateOf("SN1"));
            }
        }
    }
}
