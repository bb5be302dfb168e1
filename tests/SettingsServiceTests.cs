/*
 * Tests SettingsService for audit records, record signatures, change announcements, user and group
 * storage, and rights checks. AuditSetup builds each service the way a caller does, over a
 * TestStore whose construction has already pointed the Repository at a fresh file. It then reads
 * the Login and Session audit records back from that same file. Services made on one store share
 * its publisher, so an event raised by one reaches handlers attached to another. Rights come from
 * the store's group, and each test grants only the activities it names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Platform.Security;
using Brimerel.MIP.Stubs;
using Xunit;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// Services built as a caller builds them, on a test store.
    /// </summary>
    internal static class AuditSetup
    {
        /// <summary>
        /// A null version reuses the store's authorization. Any other version signs the same user
        /// in under that edition, keeping the rights the store's group gives.
        /// </summary>
        public static SettingsService Settings(TestStore store, ApplicationVersion? version = null)
        {
            var authorization = version == null ? store.Authorization : new SignedInAuthorization(store.User, version.Value);
            return new SettingsService(store.Log, store.Publisher, authorization, new ApplicationInformation());
        }

        public static AuditTrailRecordModel Records()
        {
            // Only Login and Session records are asked for; the tests then read either the
            // ApplicationSettings or the Settings list of the result.
            return Repository.Instance.GetAuditTrailRecords(null, new[] { AuditTrailRecordType.Login, AuditTrailRecordType.Session }, null, null);
        }
    }

    public class SettingsServiceTests
    {
        [Fact]
        public void SavedSettingsComeBackAuditedSignedAndAnnounced()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.ChangeSettings);
            var service = AuditSetup.Settings(store);
            // A second service on the same publisher, so announced checks delivery to a listener
            // other than the service that saves.
            var other = AuditSetup.Settings(store);
            ApplicationSettings announced = null;
            other.ApplicationSettingsUpdated += (s, e) => announced = e;
            var before = service.GetApplicationSettings();

            // Both flags are flipped, so exactly two properties change and two audit records are
            // expected, one per property name.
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
            // Old and new values are kept as bool.ToString text, for example "True" before and
            // "False" after.
            Assert.Equal(before.CheckPlateBeforeExecution.ToString(), record.OldValue);
            Assert.Equal((!before.CheckPlateBeforeExecution).ToString(), record.NewValue);
            Assert.Equal(store.User.Id, record.UserId);
            // The other user is listed first, so the check passes only if the signature on
            // DataDump is matched to store.User's key and not simply to the first candidate.
            Assert.Same(store.User, CryptoProvider.VerifyDataAndSelectKeyAndUser(record.DataDump, new[] { TestStore.NewUser("other"), store.User }));
        }

        [Fact]
        public void UnchangedSaveAndOtherEditionsWriteNoAuditRecord()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.ChangeSettings, Activity.ChangeUserRights);
            var professional = AuditSetup.Settings(store);
            // Saving the settings exactly as they were read changes no property, so it must add no
            // record.
            professional.SaveApplicationSettings(professional.GetApplicationSettings());

            // The same user and rights under the DDE edition: the change is kept, as checked
            // below, but neither the settings change nor the new group may write an audit record.
            var dde = AuditSetup.Settings(store, ApplicationVersion.DDE);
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
            var store = new TestStore();
            var user = store.User;
            var service = AuditSetup.Settings(store);
            ReleaseLocksEvent released = null;
            // Subscribes on the publisher itself, because ReleaseUserLocks is expected to publish
            // a ReleaseLocksEvent rather than raise a service event.
            store.Publisher.GetEvent<ReleaseLocksEvent>().Subscribe(e => released = e);

            Assert.Equal(user.Id, service.GetUsers().Single().Id);
            Assert.Equal(user.Id, service.GetUserWithLoginInfo(new UserLoginInfo { Sid = user.Sid }).Id);
            service.UpdateUserSettings(user.Sid, new UserSettings { Settings = { ["theme"] = "dark" } });
            Assert.Equal("dark", service.GetUserSettings(user.Sid).Settings["theme"]);

            // A user with the same name and, below, the same Id but freshly made keys, so
            // UpdateSecurityKeys receives the existing user with new keys.
            var rekeyed = TestStore.NewUser(user.Name);
            rekeyed.Id = user.Id;
            var stored = service.UpdateSecurityKeys(rekeyed);

            Assert.Equal(rekeyed.PublicKey, stored.PublicKey);
            // The private key is checked only through GetUser with true as its second argument;
            // the user that UpdateSecurityKeys returns is checked only for its public key.
            Assert.Equal(rekeyed.PrivateKey, Repository.Instance.GetUser(user.Id, true).PrivateKey);
            var audit = AuditSetup.Records().Settings.Single();
            Assert.Equal(AuditTrailActionType.Update, audit.ActionType);
            Assert.Equal(user.Id, audit.TargetId);
            Assert.Equal("Security keys created", audit.Comment);
            // The audit record must verify against the stored user, that is, against the new keys.
            Assert.Equal(user.Id, CryptoProvider.VerifyDataAndSelectKeyAndUser(audit.DataDump, new[] { stored }).Id);

            service.ReleaseUserLocks(user, "LAB-PC-7");
            Assert.Equal("LAB-PC-7", released.ComputerName);
            Assert.Same(user, released.User);
        }

        [Fact]
        public void GroupsAreStoredAndAudited()
        {
            // Two privileges are given as the store's Privileges part, and GetPrivileges below is
            // expected to return just these two.
            var privileges = new[] { Activity.CreateSession, Activity.ChangeUserRights }.Select(a => new Privilege { Id = Guid.NewGuid(), Activity = a });
            var store = new TestStore(ApplicationVersion.Professional, user => new Dictionary<string, object> { { "Privileges", privileges } }, Activity.ChangeUserRights);
            var service = AuditSetup.Settings(store);
            var group = new UserGroup
            {
                Id = Guid.NewGuid(), Name = "Analysts", UserSids = { "S-1-analyst" },
                Privileges = { new Privilege { Id = Guid.NewGuid(), Activity = Activity.CreateSession } }
            };

            Assert.True(service.AddUserGroup(group));
            // Updates by Id with a new name, reusing the same sids and privileges.
            Assert.True(service.UpdateUserGroup(new UserGroup { Id = group.Id, Name = "Senior analysts", UserSids = group.UserSids, Privileges = group.Privileges }));
            Assert.Equal("Senior analysts", service.GetUserGroups().Single(g => g.Id == group.Id).Name);
            Assert.Equal(2, service.GetPrivileges().Count());
            Assert.True(service.RemoveUserGroup(group.Id));
            // The second removal finds nothing and returns false, so the audit trail holds exactly
            // create, update and delete.
            Assert.False(service.RemoveUserGroup(group.Id));

            Assert.DoesNotContain(service.GetUserGroups(), g => g.Id == group.Id);
            // Ordered by Date because the test expects the records in the order the calls were
            // made.
            var audits = AuditSetup.Records().Settings.OrderBy(a => a.Date).ToList();
            Assert.Equal(new[] { AuditTrailActionType.Create, AuditTrailActionType.Update, AuditTrailActionType.Delete }, audits.Select(a => a.ActionType));
            Assert.All(audits, a => Assert.Equal(group.Id, a.TargetId));
            Assert.All(audits, a => Assert.Equal(nameof(UserGroup), a.TargetType));
        }

        [Fact]
        public void UserWithoutTheRightIsRefusedNamingTheMethod()
        {
            // Only CreateSession is granted, so ChangeSettings and ChangeUserRights are both
            // missing.
            var store = new TestStore(ApplicationVersion.Professional, Activity.CreateSession);
            var service = AuditSetup.Settings(store);
            var settings = service.GetApplicationSettings();

            var saving = Assert.Throws<SecurityException>(() => service.SaveApplicationSettings(
                new ApplicationSettings { Id = settings.Id, CheckPlateBeforeExecution = !settings.CheckPlateBeforeExecution }));
            var adding = Assert.Throws<SecurityException>(() => service.AddUserGroup(new UserGroup { Id = Guid.NewGuid(), Name = "Rogue" }));

            Assert.Contains("SaveApplicationSettings", saving.Message);
            Assert.Contains("AddUserGroup", adding.Message);
            // The refused calls must leave the stored settings and groups as they were.
            Assert.Equal(settings.CheckPlateBeforeExecution, service.GetApplicationSettings().CheckPlateBeforeExecution);
            Assert.DoesNotContain(service.GetUserGroups(), g => g.Name == "Rogue");
        }
    }
}
