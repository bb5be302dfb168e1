/*
 * Tests the audit trail service built over a TestStore's log, publisher and authorization. Logins
 * stored with AddLoginAudit are read back through GetAuditTrailRecords, filtered by user, record
 * type and a date window. Records are exported as XML from a map of record id to record type. The
 * export test first makes settings records through the settings service and then fetches them with
 * AuditSetup.Records. Unknown ids are left out of the export, and the export reports failure when
 * none of the ids asked for is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Tests
{
    public class AuditTrailTests
    {
        private static AuditTrailService Service(TestStore store)
        {
            return new AuditTrailService(store.Log, store.Publisher, store.Authorization);
        }

        [Fact]
        public void LoginsAreRecordedAndListedByUserTypeAndDate()
        {
            var store = new TestStore();
            var admin = store.User;
            var analyst = TestStore.NewUser("analyst");
            var service = Service(store);
            var day = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
            service.AddLoginAudit(new AuditTrailLogin { Id = Guid.NewGuid(), UserId = admin.Id, UserSid = admin.Sid, Date = day, ComputerName = "PC1", Success = true });
            service.AddLoginAudit(new AuditTrailLogin { Id = Guid.NewGuid(), UserId = analyst.Id, UserSid = analyst.Sid, Date = day.AddDays(1), ComputerName = "PC2" });
            service.AddLoginAudit(new AuditTrailLogin { Id = Guid.NewGuid(), UserId = analyst.Id, UserSid = analyst.Sid, Date = day.AddDays(3), ComputerName = "PC2" });
            var logins = new List<AuditTrailRecordType> { AuditTrailRecordType.Login };

            // A null user and null dates list all three logins; passing a user id narrows the list
            // to that user.
            Assert.Equal(3, service.GetAuditTrailRecords(null, logins, null, null).Logins.Count);
            Assert.Equal("PC1", service.GetAuditTrailRecords(admin.Id, logins, null, null).Logins.Single().ComputerName);
            // day is 08:00 on the 2nd, so the window runs from 09:00 on the 2nd to 08:00 on the
            // 4th. The analyst's login on the 3rd falls inside it and the one on the 5th does not,
            // which leaves exactly one.
            Assert.Equal(day.AddDays(1), service.GetAuditTrailRecords(analyst.Id, logins, day.AddHours(1), day.AddDays(2)).Logins.Single().Date);
            // Asking only for session records returns no logins, even though three logins are
            // stored.
            Assert.Empty(service.GetAuditTrailRecords(null, new[] { AuditTrailRecordType.Session }, null, null).Logins);
            Assert.Throws<ArgumentNullException>(() => service.AddLoginAudit(null));
        }

        [Fact]
        public void ExportHoldsEachStoredRecordAskedFor()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.ChangeSettings, Activity.ChangeUserRights);
            var admin = store.User;
            var settings = AuditSetup.Settings(store);
            var service = Service(store);
            var login = new AuditTrailLogin { Id = Guid.NewGuid(), UserId = admin.Id, UserSid = admin.Sid, Date = DateTime.UtcNow, ComputerName = "PC1", Success = true };
            service.AddLoginAudit(login);
            // Saving the opposite of the current CheckPlateBeforeExecution makes sure the value
            // really changes, so a settings record is written.
            settings.SaveApplicationSettings(new ApplicationSettings { Id = settings.GetApplicationSettings().Id, CheckPlateBeforeExecution = !settings.GetApplicationSettings().CheckPlateBeforeExecution });
            settings.AddUserGroup(new UserGroup { Id = Guid.NewGuid(), Name = "Analysts", UserSids = { "S-1-analyst" } });
            var records = AuditSetup.Records();
            var group = records.Settings.Single();
            var setting = records.ApplicationSettings.Single();

            // The group record and the setting record are both asked for as Session, yet each is
            // exported under its own element. The fresh Guid matches no stored record.
            var export = service.GetXmlStringFromAuditTrailRecords(new Dictionary<Guid, AuditTrailRecordType>
            {
                { login.Id, AuditTrailRecordType.Login },
                { group.Id, AuditTrailRecordType.Session },
                { setting.Id, AuditTrailRecordType.Session },
                { Guid.NewGuid(), AuditTrailRecordType.Session }
            });

            Assert.True(export.Success);
            var xml = XDocument.Load(export.RecordStream).Root;
            // The root's User attribute holds the name of the store's current user.
            Assert.Equal(admin.Name, (string)xml.Attribute("User"));
            Assert.Equal("PC1", (string)xml.Element("Login").Attribute("ComputerName"));
            Assert.Equal(group.Id.ToString(), (string)xml.Element("Settings").Attribute("Id"));
            Assert.Equal("Analysts", (string)xml.Element("Settings").Descendants("Value").Single(v => (string)v.Attribute("Path") == "Name").Attribute("New"));
            Assert.Equal("CheckPlateBeforeExecution", (string)xml.Element("ApplicationSetting").Attribute("PropertyName"));
            // Four ids are asked for and three are stored, so the unknown id adds no element.
            Assert.Equal(3, xml.Elements().Count());
        }

        [Fact]
        public void ExportOfUnknownIdsFails()
        {
            var export = Service(new TestStore()).GetXmlStringFromAuditTrailRecords(new Dictionary<Guid, AuditTrailRecordType>
            {
                { Guid.NewGuid(), AuditTrailRecordType.Login },
                { Guid.NewGuid(), AuditTrailRecordType.Session }
            });

            Assert.False(export.Success);
            // Even a failed export gives a stream that loads as XML with an empty root.
            Assert.Empty(XDocument.Load(export.RecordStream).Root.Elements());
        }
    }
}
