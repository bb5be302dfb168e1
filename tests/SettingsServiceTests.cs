using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Platform.Security;
using Brimerel.MIP.Stubs;
using Xunit;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// Users with keys and rights, seeded into a fresh store file, and services built as a caller builds them.
    /// </summary>
    internal static class AuditSetup
    {
        public static readonly RSA Key = RSA.Create(2048);

        public static User NewUser(string name, RSA key = null)
        {
            key = key ?? Key;
            return new User
            {
                Id = Guid.NewGuid(), Name = name, Sid = "S-1-" + name, DomainName = "LAB", FullName = name + " Lab",
                PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                PrivateKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey())
            };
        }

        /// <summary>
        /// A store holding the users; the first one is in a group with the given rights.
        /// </summary>
        public static void Store(User[] users, params Activity[] rights)
        {
            var group = new UserGroup
            {
                Id = Guid.NewGuid(), Name = "Admins", UserSids = new List<string> { users[0].Sid },
                Privileges = rights.Select(a => new Privilege { Id = Guid.NewGuid(), Activity = a }).ToList()
            };
            var path = Path.Combine(Path.GetTempPath(), "audit-" + Guid.NewGuid() + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { Users = users, UserGroups = new[] { group } }));
            Repository.StorePath = path;
        }

        public static SettingsService Settings(User user, IEventPublisher publisher, ApplicationVersion version = ApplicationVersion.Professional)
        {
            return new SettingsService(new ListLog(), publisher, new SignedInAuthorization(user, version), new ApplicationInformation());
        }

        public static AuditTrailRecordModel Records()
        {
            return Repository.Instance.GetAuditTrailRecords(null, new[] { AuditTrailRecordType.Login, AuditTrailRecordType.Session }, null, null);
        }
    }

    public class SettingsServiceTests
    {
        [Fact]
        public void SavedSettingsComeBackAuditedSignedAndAnnounced()
        {
            var admin = AuditSetup.NewUser("admin");
            AuditSetup.Store(new[] { admin }, Activity.ChangeSettings);
            var publisher = new EventPublisher();
            var service = AuditSetup.Settings(admin, publisher);
            var other = AuditSetup.Settings(admin, publisher);
            ApplicationSettings announced = null;
            other.ApplicationSettingsUpdated += (s, e) => announced = e;
            var before = service.GetApplicationSettings();

            service.SaveApplicationSettings(new ApplicationSettings
            {
                Id = before.Id,
                CheckPlateBeforeExecution = !before.CheckPlateBeforeExecution,
                LeavePlateInAfterExecution = !before.LeavePlateInAfterExecution
            });

            Assert.Equal(!before.CheckPlateBeforeExecution, service.GetApplicationSettings().CheckPlateBeforeExecution);
            Assert.Equal(!before.LeavePlateInAfterExecution, service.GetApplicationSettings().LeavePlateInAfterExecution);
            Assert.Equal(!before.LeavePlateInAfterExecution, announced.LeavePlateInAfterExecution);
            var records = AuditSetup.Records().ApplicationSettings;
            Assert.Equal(new[] { "CheckPlateBeforeExecution", "LeavePlateInAfterExecution" }, records.Select(r => r.PropertyName).OrderBy(n => n));
            var record = records.Single(r => r.PropertyName == "CheckPlateBeforeExecution");
            Assert.Equal(before.CheckPlateBeforeExecution.ToString(), record.OldValue);
            Assert.Equal(admin.Id, record.UserId);
            Assert.Same(admin, CryptoProvider.VerifyDataAndSelectKeyAndUser(record.DataDump, new[] { AuditSetup.NewUser("x", RSA.Create(2048)), admin }));
        }

        [Fact]
        public void UnchangedSaveAndOtherEditionsWriteNoAuditRecord()
        {
            var admin = AuditSetup.NewUser("admin");
            AuditSetup.Store(new[] { admin }, Activity.ChangeSettings, Activity.ChangeUserRights);
            var professional = AuditSetup.Settings(admin, new EventPublisher());
            professional.SaveApplicationSettings(professional.GetApplicationSettings());

            var dde = AuditSetup.Settings(admin, new EventPublisher(), ApplicationVersion.DDE);
            var settings = dde.GetApplicationSettings();
            dde.SaveApplicationSettings(new ApplicationSettings { Id = settings.Id, CheckPlateBeforeExecution = !settings.CheckPlateBeforeExecution });
            Assert.True(dde.AddUserGroup(new UserGroup { Id = Guid.NewGuid(), Name = "Readers" }));

            Assert.Equal(!settings.CheckPlateBeforeExecution, dde.GetApplicationSettings().CheckPlateBeforeExecution);
            var records = AuditSetup.Records();
            Assert.Empty(records.ApplicationSettings);
            Assert.Empty(records.Settings);
        }

        [Fact]
        public void UsersSettingsKeysAndLocks()
        {
            var admin = AuditSetup.NewUser("admin");
            var analyst = AuditSetup.NewUser("analyst");
            AuditSetup.Store(new[] { admin, analyst });
            var publisher = new EventPublisher();
            var service = AuditSetup.Settings(admin, publisher);
            ReleaseLocksEvent released = null;
            publisher.GetEvent<ReleaseLocksEvent>().Subscribe(e => released = e);

            Assert.Equal(new[] { "admin", "analyst" }, service.GetUsers().Select(u => u.Name).OrderBy(n => n));
            Assert.Equal(analyst.Id, service.GetUserWithLoginInfo(new UserLoginInfo { Sid = analyst.Sid }).Id);
            service.UpdateUserSettings(analyst.Sid, new UserSettings { Settings = { ["theme"] = "dark" } });
            Assert.Equal("dark", service.GetUserSettings(analyst.Sid).Settings["theme"]);

            var newKey = RSA.Create(2048);
            var rekeyed = AuditSetup.NewUser("analyst", newKey);
            rekeyed.Id = analyst.Id;
            var stored = service.UpdateSecurityKeys(rekeyed);

            Assert.Equal(rekeyed.PublicKey, stored.PublicKey);
            Assert.Equal(rekeyed.PublicKey, Repository.Instance.GetUser(analyst.Id, true).PublicKey);
            var audit = AuditSetup.Records().Settings.Single();
            Assert.Equal(AuditTrailActionType.Update, audit.ActionType);
            Assert.Equal(analyst.Id, audit.TargetId);
            Assert.Equal("Security keys created", audit.Comment);
            Assert.Equal(analyst.Id, CryptoProvider.VerifyDataAndSelectKeyAndUser(audit.DataDump, new[] { stored }).Id);

            service.ReleaseUserLocks(analyst, "LAB-PC-7");
            Assert.Equal("LAB-PC-7", released.ComputerName);
            Assert.Same(analyst, released.User);
        }

        [Fact]
        public void GroupsAreStoredAndAudited()
        {
            var admin = AuditSetup.NewUser("admin");
            AuditSetup.Store(new[] { admin }, Activity.ChangeUserRights);
            var service = AuditSetup.Settings(admin, new EventPublisher());
            var group = new UserGroup
            {
                Id = Guid.NewGuid(), Name = "Analysts", UserSids = { "S-1-analyst" },
                Privileges = { new Privilege { Id = Guid.NewGuid(), Activity = Activity.CreateSession } }
            };

            Assert.True(service.AddUserGroup(group));
            Assert.True(service.UpdateUserGroup(new UserGroup { Id = group.Id, Name = "Senior analysts", UserSids = group.UserSids, Privileges = group.Privileges }));
            Assert.Equal("Senior analysts", service.GetUserGroups().Single(g => g.Id == group.Id).Name);
            Assert.Contains(service.GetPrivileges(), p => p.Activity == Activity.ChangeUserRights);
            Assert.True(service.RemoveUserGroup(group.Id));
            Assert.False(service.RemoveUserGroup(group.Id));

            Assert.DoesNotContain(service.GetUserGroups(), g => g.Id == group.Id);
            var audits = AuditSetup.Records().Settings.OrderBy(a => a.Date).ToList();
            Assert.Equal(new[] { AuditTrailActionType.Create, AuditTrailActionType.Update, AuditTrailActionType.Delete }, audits.Select(a => a.ActionType));
            Assert.All(audits, a => Assert.Equal(group.Id, a.TargetId));
            Assert.All(audits, a => Assert.Equal(nameof(UserGroup), a.TargetType));
        }

        [Fact]
        public void UserWithoutTheRightIsRefusedNamingTheMethod()
        {
            var clerk = AuditSetup.NewUser("clerk");
            AuditSetup.Store(new[] { clerk }, Activity.CreateSession);
            var service = AuditSetup.Settings(clerk, new EventPublisher());
            var settings = service.GetApplicationSettings();

            var saving = Assert.Throws<SecurityException>(() => service.SaveApplicationSettings(
                new ApplicationSettings { Id = settings.Id, CheckPlateBeforeExecution = !settings.CheckPlateBeforeExecution }));
            var adding = Assert.Throws<SecurityException>(() => service.AddUserGroup(new UserGroup { Id = Guid.NewGuid(), Name = "Rogue" }));

            Assert.Contains("SaveApplicationSettings", saving.Message);
            Assert.Contains("AddUserGroup", adding.Message);
            Assert.Equal(settings.CheckPlateBeforeExecution, service.GetApplicationSettings().CheckPlateBeforeExecution);
            Assert.DoesNotContain(service.GetUserGroups(), g => g.Name == "Rogue");
        }
    }
}
