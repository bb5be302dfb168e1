/*
 * Tests the parts of SessionService, SessionBrowserService and SettingsService whose data lives in
 * the store file. These cover session file locks (including a race between two services), recent
 * sessions and their pinning, plate templates and adapter links, k-factors, curves, default
 * instruments, cloud search strings and cloud values from app settings. Each test builds a
 * TestStore first, so the Repository points at that test's own file and audit counts start from
 * zero. Services made on the same store share its publisher, which is how a second service's
 * events observe the first one's changes. Services are disposed at the end of their using blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using Brimerel.MIP.Platform.FileStorage;
using Xunit;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// Jobs that keep their data in the store: session locks, recent sessions, plate templates,
    /// k-factors, curves, defaults and cloud settings.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Id of a template the tests expect the repository to hold without adding it. It serves as
        /// a template that is not user-defined and as an adapter link.
        /// </summary>
        private static readonly Guid Plate96 = new Guid("3ACBA95D-98CF-4BBD-BD07-911533130D00");

        /// <summary>
        /// Unlike AuditSetup.Settings, this takes the ApplicationInformation, so a test can supply
        /// app settings such as the cloud values.
        /// </summary>
        private static SettingsService Settings(TestStore store, ApplicationInformation appInfo = null)
        {
            return new SettingsService(store.Log, store.Publisher, store.Authorization, appInfo ?? new ApplicationInformation());
        }

        private static int AuditRecordCount()
        {
            // Counts only the Settings list of Session-type records; each test checks it once,
            // after all its calls.
            return Repository.Instance.GetAuditTrailRecords(null, new[] { AuditTrailRecordType.Session }, null, null).Settings.Count;
        }

        [Fact]
        public void SessionFileIsLockedOnceAndReleasedOnce()
        {
            var store = new TestStore();
            using (var service = new SessionService(store.Log, store.Publisher, store.Authorization))
            {
                // A second lock of the same path fails while the first still holds, but a
                // different path locks on its own.
                Assert.True(service.TryLockSession("/sessions/a.skax", store.User.Sid));
                Assert.False(service.TryLockSession("/sessions/a.skax", store.User.Sid));
                Assert.True(service.TryLockSession("/sessions/b.skax", store.User.Sid));
                // Release succeeds once and returns false for a path that is no longer locked,
                // while the other path stays locked in the Repository.
                Assert.True(service.TryReleaseSession("/sessions/a.skax"));
                Assert.False(service.TryReleaseSession("/sessions/a.skax"));
                Assert.True(Repository.Instance.IsSessionLocked("/sessions/b.skax"));

                // Of two callers locking the same file at once, one gets it.
                using (var other = new SessionService(store.Log, store.Publisher, store.Authorization))
                {
                    // Fifty rounds, each with a new path, so every round starts from an unlocked
                    // file and a lost race can show up in any round.
                    for (var i = 0; i < 50; i++)
                    {
                        var path = "/sessions/shared" + i + ".skax";
                        // The barrier of two holds each task until both are ready, so the two
                        // TryLockSession calls start as close together as the scheduler allows.
                        var start = new Barrier(2);
                        var locks = new[] { service, other }.Select(s => Task.Run(() =>
                        {
                            start.SignalAndWait();
                            return s.TryLockSession(path, store.User.Sid);
                        })).ToArray();
                        // Result waits for each task, and exactly one of the two calls may return
                        // true.
                        Assert.Equal(1, locks.Count(t => t.Result));
                    }
                }
            }
        }

        [Fact]
        public void RecentSessionsArePinnedAndTheListIsRefreshedOnOpenOrDelete()
        {
            // The store holds one recent session for the user and one for another sid, so
            // GetRecentSessions must filter by sid to return a single entry.
            var store = new TestStore(ApplicationVersion.Professional, user => new Dictionary<string, object>
            {
                {
                    "RecentSessions", new[]
                    {
                        new RecentSessionPersistClass { UserSid = user.Sid, Path = "/sessions/mine.skax" },
                        new RecentSessionPersistClass { UserSid = "S-1-5-21-other", Path = "/sessions/theirs.skax" }
                    }
                }
            });

            using (var browser = new SessionBrowserService(store.Log, store.Publisher, store.Authorization))
            using (var settings = Settings(store))
            {
                var updates = 0;
                browser.RecentListUpdated += (s, e) => updates++;

                Assert.Equal("/sessions/mine.skax", browser.GetRecentSessions(store.User.Sid).Single().Path);
                // Pinning through the browser service is read back through the settings service,
                // so both must reach the same stored entry.
                Assert.True(browser.ChangeIsPinned(store.User.Sid, "/sessions/mine.skax", true).IsPinned);
                Assert.True(settings.GetRecentSessions(store.User.Sid).Single().IsPinned);
                Assert.False(settings.ChangeIsPinned(store.User.Sid, "/sessions/mine.skax", false).IsPinned);

                // Four browser updates from another sender. Only two of them are expected to
                // refresh the recent list, which the test name gives as opening and deleting.
                foreach (var status in new[] { Status.Opened, Status.Update, Status.Add, Status.Delete })
                {
                    store.Publisher.Publish(new BrowserUpdateEvent { Sender = this, CurrentUser = store.User, UpdateType = status });
                }

                Assert.Equal(2, updates);
            }
        }

        [Fact]
        public void PlateTemplatesAreStoredAuditedAndOnlyUserTemplatesAreDefaults()
        {
            var adapter = new PlateAdapter { Id = Guid.NewGuid(), Name = "Adapter" };
            // One adapter is placed in the store, and ChangeSettings is granted for the template
            // changes.
            var store = new TestStore(ApplicationVersion.Professional, user => new Dictionary<string, object> { { "PlateAdapters", new[] { adapter } } }, Activity.ChangeSettings);
            using (var settings = Settings(store))
            {
                var template = new PlateTemplate { Id = Guid.NewGuid(), Name = "Mine", Type = PlateTemplateType.UserDefined, WellCountX = 6, WellCountY = 4 };
                settings.AddPlateTemplate(template, "added");
                template.Name = "Mine, renamed";
                settings.UpdatePlateTemplate(template);
                Assert.Equal("Mine, renamed", settings.GetPlateTemplate(template.Id).Name);
                // The test store adds no templates, so the expected five are the one added here
                // plus four the repository supplies.
                Assert.Equal(5, settings.GetPlateTemplates().Count());

                Assert.True(settings.SetDefaultPlateTemplate(store.User.Sid, template));
                // Only a user-defined template can become a default: Plate96 is refused and the
                // earlier default stays.
                Assert.False(settings.SetDefaultPlateTemplate(store.User.Sid, settings.GetPlateTemplate(Plate96)));
                Assert.Equal(template.Id, settings.GetDefaultPlateTemplate(store.User.Sid).Id);

                // The links are read back as the given ids, in the given order.
                settings.UpdateAdapterPlateTemplateLinks(adapter.Id, new[] { Plate96, template.Id });
                Assert.Equal(new[] { Plate96, template.Id }, settings.GetPlateAdapters().Single().PlateTemplates.Select(t => t.Id));
                // Assert.Throws matches the exact type, so an unknown adapter id must raise a
                // plain Exception, not a subclass of it.
                Assert.Throws<Exception>(() => settings.UpdateAdapterPlateTemplateLinks(Guid.NewGuid(), new[] { Plate96 }));

                Assert.True(settings.RemovePlateTemplate(template.Id, "removed"));
                Assert.False(settings.RemovePlateTemplate(template.Id, "removed"));
                Assert.Null(settings.GetPlateTemplate(template.Id));
                Assert.Equal(4, AuditRecordCount());
            }
        }

        [Fact]
        public void KFactorsAreStoredAuditedAndReachOtherServicesAsUpdated()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.ChangeSettings);
            using (var settings = Settings(store))
            using (var other = Settings(store))
            {
                var received = new List<double>();
                // This handler is on a second service and receives the k-factors the first service
                // announces through the shared publisher.
                other.KFactorsUpdated += (s, k) => received.Add(k.Value);

                var kFactor = new KFactor { Id = Guid.NewGuid(), Name = "K1", Value = 1.5 };
                settings.AddKFactor(kFactor);
                settings.UpdateKFactor(new KFactor { Id = kFactor.Id, Name = "K1", Value = 2.5 });
                Assert.Equal(2.5, settings.GetKFactors().Single().Value);

                // Updating or removing an unknown id throws a plain Exception; the totals below
                // show that these calls neither announce nor audit.
                Assert.Throws<Exception>(() => settings.UpdateKFactor(new KFactor { Id = Guid.NewGuid() }));
                Assert.Throws<Exception>(() => settings.RemoveKFactor(Guid.NewGuid()));
                settings.RemoveKFactor(kFactor.Id);

                Assert.Empty(settings.GetKFactors());
                // Adding announces 1.5, the update announces 2.5, and the removal announces the
                // removed k-factor, still at 2.5; the failed calls add nothing.
                Assert.Equal(new[] { 1.5, 2.5, 2.5 }, received);
                // Three records: the addition, the update and the one successful removal.
                Assert.Equal(3, AuditRecordCount());
            }
        }

        [Fact]
        public void CurvesAreStoredFilteredAndReachOtherServices()
        {
            var store = new TestStore(ApplicationVersion.Professional, Activity.ChangeSettings);
            using (var settings = Settings(store))
            using (var other = Settings(store))
            {
                var received = new List<Guid>();
                other.CurvesUpdated += (s, c) => received.Add(c.Id);
                // Any known instrument type will do, and both curves use it.
                var type = settings.GetInstrumentTypes().First();

                var standard = settings.AddCurve(new Curve { Id = Guid.NewGuid(), Description = "Standard", CurveType = CurveType.Standard, MeasurementTechnologyType = (int)MeasurementSuperTechnologyType.Absorbance, InstrumentTypeId = type.Id });
                var reference = settings.AddCurve(new Curve { Id = Guid.NewGuid(), Description = "Reference", CurveType = CurveType.Reference, MeasurementTechnologyType = (int)MeasurementSuperTechnologyType.Fluorescence, InstrumentTypeId = type.Id });

                // Each added curve is announced to the other service, in the order it was added.
                Assert.Equal(new[] { standard.Id, reference.Id }, received);
                Assert.Equal(reference.Id, settings.GetCurvesOfType(CurveType.Reference).Single().Id);
                // Only the absorbance curve is compatible with absorbance on that type; the
                // fluorescence curve is filtered out.
                Assert.Equal(standard.Id, settings.GetCompatibleCurves(MeasurementSuperTechnologyType.Absorbance, type).Single().Id);
                Assert.True(settings.DeleteCurve(standard.Id));
                Assert.Empty(settings.GetCurvesOfType(CurveType.Standard));
                // Two additions and one deletion.
                Assert.Equal(3, AuditRecordCount());
            }
        }

        [Fact]
        public void DefaultsTypesAndCloudSettingsComeFromStorageTheTypesFileAndAppSettings()
        {
            var instrument = new Instrument { Id = Guid.NewGuid(), SerialNumber = "1510-0001", InstrumentType = InstrumentIdentification.GetInstrumentType((short)ProductId.MultiskanSkyHid) };
            var store = new TestStore(ApplicationVersion.Professional, user => new Dictionary<string, object> { { "Instruments", new[] { instrument } } });
            var appInfo = new ApplicationInformation();
            // The cloud values come from app settings, not from the store; a service built without
            // them reports cloud sessions as off, as checked at the end.
            appInfo.AppSettings["cloudSessionsEnabled"] = "true";
            appInfo.AppSettings["cloudUrl"] = "https://cloud.invalid/";
            appInfo.AppSettings["dataFileName"] = "sessions.dat";
            using (var settings = Settings(store, appInfo))
            {
                // An unknown serial number is refused; only the instrument placed in the store can
                // become the default.
                Assert.False(settings.SetDefaultInstrumentForUser(store.User.Sid, "no-such-serial"));
                Assert.True(settings.SetDefaultInstrumentForUser(store.User.Sid, "1510-0001"));
                settings.SetCloudSearchStrings(store.User.Sid, new[] { "plates", "kinetics" });
                settings.SetIsPredefinedCloudSearchStringsSet(store.User.Sid, true);

                Assert.True(settings.IsCloudSessionsEnabled());
                Assert.Equal("https://cloud.invalid/", settings.GetCloudUrl());
                // With true, the data file name is appended to the base URL: a base ending in a
                // slash plus sessions.dat gives the expected value.
                Assert.Equal("https://cloud.invalid/sessions.dat", settings.GetCloudUrl(true));
                // The type list is expected to hold a MultiskanGoHid entry carrying the name
                // InstrumentIdentification gives that product.
                Assert.Contains(settings.GetInstrumentTypes(), t => t.ProductId == (short)ProductId.MultiskanGoHid && t.Name == InstrumentIdentification.GetInstrumentName((short)ProductId.MultiskanGoHid));
            }

            // A new process reads the values back from the store file.
            Repository.StorePath = store.Path + ".other";
            Repository.StorePath = store.Path;
            // A new service with empty app settings: the stored default instrument and search
            // strings come back, but cloud sessions read as off.
            using (var settings = Settings(store, new ApplicationInformation()))
            {
                Assert.Equal("1510-0001", settings.GetDefaultInstrumentForUser(store.User.Sid).SerialNumber);
                Assert.Equal(new[] { "plates", "kinetics" }, settings.GetCloudSearchStrings(store.User.Sid));
                Assert.True(settings.GetIsPredefinedCloudSearchStringsSet(store.User.Sid));
                Assert.False(settings.IsCloudSessionsEnabled());
            }
        }
    }
}
