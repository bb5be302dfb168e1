/*
 * Sets up the instrument, session, settings and audit services over a simulated instrument poller
 * and engine creator, then drives them in order through one run. SignIn writes a user and group to
 * a JSON store before any service is built. A plate is plugged, a measurement session is run to
 * the point where all data is saved, and the engine is released. An application setting is toggled
 * and its audit records are read back, and finally a GO export file beside the executable is read
 * and imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Stubs;

namespace Brimerel.MIP.Example
{
    /// <summary>
    /// Builds the services as the platform does, then runs a session on a simulated instrument,
    /// saves a changed application setting and imports a GO export file.
    /// </summary>
    public static class Program
    {
        private const string Serial = "SKY-0001";

        private const string Product = "MultiskanSkyHid";

        public static int Main()
        {
            var user = SignIn();
            var log = new ConsoleLog();
            var publisher = new EventPublisher();
            var authorization = new SignedInAuthorization(user, ApplicationVersion.Professional);
            var appInfo = new ApplicationInformation { PlatformVersion = "1.0" };

            var engines = new SimulatedEngineCreator();
            var poller = new SimulatedInstrumentPoller(engines);
            using (var instruments = new InstrumentService(poller, engines, log, publisher, authorization, new Dictionary<string, string>()))
            using (var sessions = new SessionService(log, publisher, authorization))
            using (var settings = new SettingsService(log, publisher, authorization, appInfo))
            using (var audit = new AuditTrailService(log, publisher, authorization))
            {
                // The instrument
                var initialized = new ManualResetEventSlim();
                // Subscribed before Plug so that the update carrying the Initialized state cannot
                // arrive before anyone is listening.
                instruments.InstrumentInfoUpdate += (s, e) =>
                {
                    if (e.Instrument.State == InstrumentState.Initialized)
                    {
                        initialized.Set();
                    }
                };
                poller.Plug(Serial, Product);
                // Waits at most 15 seconds; the return value is not checked, so the listing below
                // runs whether or not the instrument reached Initialized.
                initialized.Wait(TimeSpan.FromSeconds(15));
                foreach (var info in instruments.AvailableInstruments)
                {
                    Console.WriteLine("Instrument {0} ({1}): {2}", info.SerialNumber, info.InstType.Name, info.State);
                }

                // A session with a measurement step, checked and run
                var session = sessions.CreateNewSession(Product);
                var plugin = new PluginReportingService(log, publisher, authorization);
                // The measurement type enum is passed as its integer value.
                var step = plugin.CreateMeasurementStep((int)MultiskanMeasurementType.Single);
                plugin.AddWavelength(step, 450);
                session.Protocol.AddStep(step);
                Console.WriteLine("Session \"{0}\" on {1}, state {2}", session.Name, session.Instrument.SerialNumber, session.State);

                // The engine comes from the instrument service, so the execution service works on
                // the same simulated instrument that was plugged above.
                using (var execution = new SimulatedExecutionService(instruments.GetExistingEngine(Serial, true), log, publisher, authorization, appInfo))
                {
                    var saved = new ManualResetEventSlim();
                    // Handlers are attached before ExecuteSession so that no event raised during
                    // the run is missed.
                    execution.AllDataSaved += (s, e) => saved.Set();
                    execution.SessionExecuted += (s, e) => Console.WriteLine("Session executed");
                    execution.RunLogDatas.Subscribe(entry => Console.WriteLine("  run log: {0} (severity {1}, step {2})", entry.Message, entry.Severity, entry.StepId));

                    IList<PreExecutionInformation> information;
                    Console.WriteLine("Pre-execution checks passed: {0}", execution.RunPreExecutionChecks(session, null, out information));
                    // Reading Result blocks until the preparation task completes.
                    Console.WriteLine("Prepared: {0}", execution.ExecuteSessionPrepare(session).Result);
                    execution.ExecuteSession(session);
                    // Prints false if AllDataSaved is not raised within 15 seconds.
                    Console.WriteLine("All data saved: {0}", saved.Wait(TimeSpan.FromSeconds(15)));
                }

                // Called after the execution service has been disposed by its using block.
                instruments.ReleaseEngine(Serial);

                // A changed application setting, audited
                var appSettings = settings.GetApplicationSettings();
                // Negating the loaded value guarantees the saved settings differ from the stored
                // ones in this property.
                appSettings.LeavePlateInAfterExecution = !appSettings.LeavePlateInAfterExecution;
                settings.SaveApplicationSettings(appSettings);
                var records = audit.GetAuditTrailRecords(user.Id, new[] { AuditTrailRecordType.Session }, null, null);
                foreach (var record in records.ApplicationSettings)
                {
                    Console.WriteLine("Audit: {0} {1} -> {2}", record.PropertyName, record.OldValue, record.NewValue);
                }

                // A GO export imported
                var reporting = new ReportingService(new ExportReaderCreator(), new ReportingService.ServiceCreator(new PluginContainerCreator(log, publisher, authorization)),
                    sessions, new SessionBrowserService(log, publisher, authorization), settings, audit, null, log, publisher, authorization);
                // The export file is expected in the application's base directory next to the
                // executable.
                var path = Path.Combine(AppContext.BaseDirectory, "GoExport.txt");
                var items = reporting.GetImportItemsFromExportData(path, ImportFileType.GoExport).ToList();
                // Each item read from the file comes back as an imported session, whose step and
                // result counts are printed.
                foreach (var imported in reporting.Import(user, path, items, ImportFileType.GoExport))
                {
                    Console.WriteLine("Imported \"{0}\" from {1}: {2} step(s), {3} result(s)", imported.Name, imported.Instrument.Name, imported.Protocol.ProtocolSteps.Count, imported.Results.Count);
                }
            }

            return 0;
        }

        /// <summary>
        /// Leaves the signed-in user, with keys and rights, in a store file of the example's own,
        /// as the platform's sign-in does.
        /// </summary>
        private static User SignIn()
        {
            User user;
            // The 2048-bit key pair is exported as base64 SubjectPublicKeyInfo and PKCS#8, the
            // formats CryptoProvider imports for verifying and signing.
            using (var rsa = RSA.Create(2048))
            {
                user = new User
                {
                    Id = Guid.NewGuid(),
                    Name = "analyst",
                    Sid = "S-1-5-21-1000",
                    DomainName = "LAB\\analyst",
                    FullName = "Lab Analyst",
                    PublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
                    PrivateKey = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey())
                };
            }

            // The group holds one privilege for every Activity value and contains the user's Sid,
            // so a rights check like RequireRightsFor finds a privilege for any activity once the
            // store holds this group.
            var group = new UserGroup
            {
                Id = Guid.NewGuid(),
                Name = "Analysts",
                UserSids = { user.Sid },
                Privileges = Enum.GetValues<Activity>().Select(a => new Privilege { Id = Guid.NewGuid(), Activity = a }).ToList()
            };
            var folder = Path.Combine(Path.GetTempPath(), "mip-example");
            Directory.CreateDirectory(folder);
            // StorePath is set before the file is written so the repository and this code point to
            // the same file.
            Repository.StorePath = Path.Combine(folder, "store.json");
            // An anonymous object serializes with its property names Users and UserGroups as the
            // top-level JSON keys.
            File.WriteAllText(Repository.StorePath, JsonSerializer.Serialize(new { Users = new[] { user }, UserGroups = new[] { group } }));
            return user;
        }

        /// <summary>
        /// Writes errors to the console.
        /// </summary>
        private class ConsoleLog : ILog
        {
            public void Write(LogLevel level, string message, Exception exception = null)
            {
                // Messages below Error level are dropped.
                if (level == LogLevel.Error)
                {
                    // With no exception the null-conditional yields null, which prints as empty
                    // text.
                    Console.WriteLine("{0}: {1} {2}", level, message, exception?.Message);
                }
            }
        }
    }
}
