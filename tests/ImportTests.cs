/*
 * Exercises ReportingService's two-step import: GetImportItemsFromExportData reads a file into
 * import items, then Import turns the chosen items into sessions owned by a user. Each test builds
 * a fresh TestStore and writes its export with an ImportFiles helper under a new path. GoExport
 * text files and Sky database files are checked for the instrument, plate layout, protocol steps,
 * execution logs and per-well results they produce. Native exports are built from the Content
 * helper and written in current or legacy form. The DDE test signs the data with CryptoProvider
 * and shows that a changed audit trail stops Import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Security;
using Brimerel.MIP.Stubs;
using Xunit;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// Imports of GO and Sky exports and of native exports (jobs 23-25).
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// Builds a ReportingService whose sub-services all share the store's log, publisher and
        /// authorization, so tests can check store.Log after a failed parse.
        /// </summary>
        private static ReportingService Service(TestStore store)
        {
            var log = store.Log;
            var publisher = store.Publisher;
            var authorization = store.Authorization;
            return new ReportingService(new ExportReaderCreator(), new ReportingService.ServiceCreator(new PluginContainerCreator(log, publisher, authorization)),
                new SessionService(log, publisher, authorization), new SessionBrowserService(log, publisher, authorization),
                new SettingsService(log, publisher, authorization, new ApplicationInformation()), new AuditTrailService(log, publisher, authorization),
                null, log, publisher, authorization);
        }

        /// <summary>
        /// Requires the file to yield exactly one import item and that item to produce exactly one
        /// session; Assert.Single fails the test otherwise.
        /// </summary>
        private static Session ImportOne(ReportingService service, TestStore store, string path, ImportFileType type)
        {
            var items = service.GetImportItemsFromExportData(path, type).ToList();
            Assert.Single(items);
            return Assert.Single(service.Import(store.User, path, items, type));
        }

        [Fact]
        public void GoExportImportsAsReadOnlySessionWithOneResultPerWellAndWavelength()
        {
            var store = new TestStore();
            var service = Service(store);
            var path = ImportFiles.NewPath("go.txt");
            File.WriteAllText(path, ImportFiles.Go(false));

            // Reading the file only lists items; nothing is stored until Import is called with the
            // chosen items.
            var item = Assert.Single(service.GetImportItemsFromExportData(path, ImportFileType.GoExport));
            Assert.Equal("Enzyme run", item.Name);
            // An item is importable only when both flags are set; the native theories below expect
            // both to be false for a file that cannot be imported.
            Assert.True(item.CanImport && item.Validated);

            var session = Assert.Single(service.Import(store.User, path, new[] { item }, ImportFileType.GoExport));
            Assert.Equal("Enzyme run", session.Name);
            // Imported sessions are ReadOnly whatever the source, so imported data cannot be
            // re-executed or edited.
            Assert.Equal(SessionState.ReadOnly, session.State);
            Assert.Same(store.User, session.User);
            Assert.Equal("1510-0042", session.Instrument.SerialNumber);
            Assert.Equal("Plate Reader 1510-0042", session.Instrument.Name);
            Assert.Equal(40, session.Instrument.Build);
            var plate = Assert.Single(session.PlateLayout.Plates);
            Assert.Equal(96, plate.Wells.Count);
            Assert.Equal(12, plate.PlateTemplate.WellCountX);
            var step = Assert.IsType<MeasurementStep>(Assert.Single(session.Protocol.ProtocolSteps));
            Assert.Equal(new[] { 450, 620 }, step.Wavelengths);
            Assert.Equal(1, step.MeasurementMode);
            // Only TEMPERATURE_READ entries are picked out; the non-numeric "< 30" shows the
            // reading text is kept as written rather than parsed into a number.
            Assert.Equal(new[] { "25.1", "< 30" }, session.ExecutionLogs.Where(l => l.MessageType == (int)SessionAuditTrailMessage.TEMPERATURE_READ).Select(l => l.Message));
            Assert.Equal(5, session.ExecutionLogs.Count);
            // ExecutionStart is converted with ToLocalTime before comparing, so the expected value
            // is the local clock time taken from the file.
            Assert.Equal(new DateTime(2026, 12, 13, 14, 15, 0), session.ExecutionStart.Value.ToLocalTime());
            Assert.Equal(TimeSpan.FromMinutes(5), session.ExecutionEnd - session.ExecutionStart);

            // 96 wells times the two wavelengths 450 and 620 gives 192 results, and the grouping
            // check shows no well and wavelength pair appears twice.
            Assert.Equal(192, session.Results.Count);
            Assert.All(session.Results.GroupBy(r => (r.Well, r.ExcitationWavelength)), g => Assert.Single(g));
            Assert.All(session.Results, r => Assert.Same(step, r.ProtocolStep));
            // Exactly one value in the export is flagged as over range; it is the reading at well
            // X 2, Y 1 for 620 nm, with value 6.
            var over = Assert.Single(session.Results, r => r.Saturation);
            Assert.Equal((2, 1, 620, 6d), (over.Well.WellLocationX, over.Well.WellLocationY, over.ExcitationWavelength, over.MeasurementValue));
            // The precision argument 6 compares to six decimal places, so rounding in the parsed
            // text does not make the check flaky.
            Assert.Equal(0.13, session.Results.Single(r => r.Well.WellLocationX == 3 && r.Well.WellLocationY == 1 && r.ExcitationWavelength == 450).MeasurementValue, 6);
        }

        [Fact]
        public void FileWithoutPlaRowIsNoGoExport()
        {
            var store = new TestStore();
            var path = ImportFiles.NewPath("go.txt");
            // The extra argument changes the generated text so that it is not accepted as a
            // GoExport file.
            File.WriteAllText(path, ImportFiles.Go(false, "RUN1.CSV\t\t3"));

            // A file that cannot be parsed gives null rather than an empty list, and the failure
            // is reported only through the log line checked next.
            Assert.Null(Service(store).GetImportItemsFromExportData(path, ImportFileType.GoExport));
            Assert.Contains("Error: Error while parsing import data.", store.Log.Lines);
        }

        [Fact]
        public void GoSpectrumGivesResultsPerWavelength()
        {
            var store = new TestStore();
            var path = ImportFiles.NewPath("go.txt");
            File.WriteAllText(path, ImportFiles.Go(true));

            var session = ImportOne(Service(store), store, path, ImportFileType.GoExport);

            var step = Assert.IsType<MeasurementStep>(Assert.Single(session.Protocol.ProtocolSteps));
            // A spectrum run has its own start time in the generated text, different from the
            // endpoint run above.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), session.ExecutionStart.Value.ToLocalTime());
            // Start 400, end 410 and step 5 give (410 - 400) / 5 + 1 = 3 wavelengths, which the
            // next check lists as 400, 405 and 410.
            Assert.Equal((2, 400, 410, 5), (step.MeasurementType, step.StartWavelength, step.EndWavelength, step.WavelengthStep));
            Assert.Equal(new[] { 400, 405, 410 }, session.Results.GroupBy(r => r.ExcitationWavelength).Select(g => g.Key));
            // Within each wavelength the results keep the order of wells (0,0), (0,1), (1,0), so
            // the order of the results is part of what is checked.
            Assert.All(session.Results.GroupBy(r => r.ExcitationWavelength), g =>
                Assert.Equal(new[] { (0, 0), (0, 1), (1, 0) }, g.Select(r => ((int)r.Well.WellLocationX, (int)r.Well.WellLocationY))));
        }

        [Fact]
        public void SkyEndpointExportImportsShakeAndOneStepPerWavelength()
        {
            var store = new TestStore();
            var path = ImportFiles.NewPath("sky.db");
            // Writes a Sky database with endpoint parameters for two wavelengths and a shake
            // setting, three log rows and one result row per wavelength and well.
            ImportFiles.Sky(path, ImportFiles.SkyParameters("Plate96", "Endpoint", new[] { 450, 620 }, "<Shake>true</Shake><ShakeDuration>PT5S</ShakeDuration>"),
                new[] { new object[] { 6, "", "2026-12-13 10:00:00" }, new object[] { 2, "Temperature:T25.0/25.0/25.0", "2026-12-13 10:00:01" }, new object[] { 7, "", "2026-12-13 10:02:00" } },
                new[] { 450, 620 }.SelectMany(nm => new[] { (0, 0), (11, 7) }.Select(w => new object[] { 1000, nm == 620 && w.Item1 == 11 ? 1 : 0, 0, 0.5, nm, w.Item1, w.Item2 })));

            var service = Service(store);
            var item = Assert.Single(service.GetImportItemsFromExportData(path, ImportFileType.SkyIpExport));
            Assert.Equal(("Sky run", (short)ProductId.MultiskanSkyHid), (item.Name, item.ProductId));
            var session = Assert.Single(service.Import(store.User, path, new[] { item }, ImportFileType.SkyIpExport));

            Assert.Equal(("Sky run", SessionState.ReadOnly), (session.Name, session.State));
            // Serial number and version parts come from the database, not from the file name.
            Assert.Equal(("SKY-77", 1, 2, 3), (session.Instrument.SerialNumber, session.Instrument.MajorVersion, session.Instrument.MinorVersion, session.Instrument.Build));
            Assert.Equal(96, Assert.Single(session.PlateLayout.Plates).Wells.Count);
            var steps = session.Protocol.ProtocolSteps;
            // The ISO 8601 duration PT5S in the parameters becomes a five-second ShakeStep placed
            // before the measurement steps.
            Assert.Equal(TimeSpan.FromSeconds(5), Assert.IsType<ShakeStep>(steps[0]).Duration);
            // In endpoint mode each wavelength gets its own MeasurementStep, so the two
            // wavelengths give two steps after the shake.
            Assert.Equal(new[] { 450, 620 }, steps.Skip(1).Select(s => Assert.IsType<MeasurementStep>(s).Wavelengths.Single()));
            // Three log rows are written but four execution logs are expected.
            Assert.Equal(4, session.ExecutionLogs.Count);
            Assert.Equal(TimeSpan.FromMinutes(2), session.ExecutionEnd - session.ExecutionStart);
            // Two wavelengths times two wells gives 4 results, and each result is linked to the
            // step whose single wavelength matches its own.
            Assert.Equal(4, session.Results.Count);
            Assert.All(session.Results, r => Assert.Equal(r.ExcitationWavelength, ((MeasurementStep)r.ProtocolStep).Wavelengths.Single()));
            var saturated = Assert.Single(session.Results, r => r.Saturation);
            Assert.Equal((11, 7, 620), (saturated.Well.WellLocationX, saturated.Well.WellLocationY, saturated.ExcitationWavelength));
        }

        [Fact]
        public void SkyCuvetteExportGivesOnePlatePerCuvette()
        {
            var store = new TestStore();
            var path = ImportFiles.NewPath("sky.db");
            // Two cuvettes (c = 0 and 1) are each read at 400, 410 and 420 nm, with values 0.1 *
            // c, so there are 6 result rows in all.
            ImportFiles.Sky(path, ImportFiles.SkyParameters("Cuvette", "Spectrum", new[] { 400, 420 }, "<WaveLengthStep>10</WaveLengthStep>"),
                new[] { new object[] { 4, "2", "2026-12-13 10:00:00" } },
                Enumerable.Range(0, 2).SelectMany(c => new[] { 400, 410, 420 }.Select(nm => new object[] { 10, 0, 0, 0.1 * c, nm, c, 0 })));

            // The same Sky writer serves as input for ImportFileType.SkyUsbExport.
            var session = ImportOne(Service(store), store, path, ImportFileType.SkyUsbExport);

            Assert.Equal(new[] { "Cuvette 1", "Cuvette 2" }, session.PlateLayout.Plates.Select(p => p.Name));
            // Each cuvette becomes its own one-by-one plate, so the 6 results split into 3 per
            // plate through that plate's only well.
            Assert.All(session.PlateLayout.Plates, p => Assert.Equal((1, 1, 1), (p.Wells.Count, p.PlateTemplate.WellCountX, p.PlateTemplate.WellCountY)));
            var step = Assert.IsType<MeasurementStep>(Assert.Single(session.Protocol.ProtocolSteps));
            Assert.Equal((2, 400, 420, 10), (step.MeasurementType, step.StartWavelength, step.EndWavelength, step.WavelengthStep));
            Assert.All(session.PlateLayout.Plates, p => Assert.Equal(3, session.Results.Count(r => r.Well == p.Wells[0])));
        }

        /// <summary>
        /// Builds a native export in memory with one session per tuple, each under a fresh Guid,
        /// plus an optional audit trail that is bound to that session.
        /// </summary>
        private static ExportContent Content(params (string Name, AuditTrailSession Audit)[] sessions)
        {
            var content = new ExportContent();
            foreach (var s in sessions)
            {
                var id = Guid.NewGuid();
                // The stored State carries extra flags so the tests can show which ones survive
                // import.
                content.Sessions.Add(new ExportedSession
                {
                    Id = id, Name = s.Name, ProductId = (short)ProductId.MultiskanGoHid,
                    State = SessionState.ReadOnly | SessionState.Verified | SessionState.Expired | SessionState.Modified,
                    ExecutionLogs = { new ExportedLog { EntryTime = new DateTime(2026, 12, 13, 11, 0, 0), Message = "end" }, new ExportedLog { EntryTime = new DateTime(2026, 12, 13, 10, 0, 0), Message = "start" } }
                });
                if (s.Audit != null)
                {
                    // The audit is tied to the session only through SessionId, so it must be set
                    // to the new id before the audit is added.
                    s.Audit.SessionId = id;
                    content.AuditTrailSessions.Add(s.Audit);
                }
            }

            return content;
        }

        [Theory]
        [InlineData(ImportFileType.Native, false)]
        [InlineData(ImportFileType.Native, true)]
        [InlineData(ImportFileType.SkanItCloud, true)]
        public void NativeExportImportsSessionsWithNewIdsAndCleanState(ImportFileType type, bool legacy)
        {
            var store = new TestStore();
            var service = Service(store);
            // The cloud case uses a differently named file; in the legacy cloud case Import is
            // given the file's directory rather than the file.
            var path = ImportFiles.NewPath(type == ImportFileType.SkanItCloud ? "cloudS" : "export.skax");
            var content = Content(("Native run", null), ("Other run", null));
            if (legacy)
            {
                ImportFiles.NativeLegacy(path, content);
            }
            else
            {
                ImportFiles.NativeCurrent(path, content);
            }

            var items = service.GetImportItemsFromExportData(path, type).ToList();
            Assert.Equal(new[] { "Native run", "Other run" }, items.Select(i => i.Name));
            // Both sessions must come out importable and validated, and IsLegacy must match the
            // form in which the file was written.
            Assert.All(items, i => Assert.True(i.CanImport && i.Validated && i.IsLegacy == legacy));
            // A legacy native import reads the written file itself and a legacy cloud import reads
            // its directory; a current-form import uses the FilePath the item reports.
            var importPath = legacy ? (type == ImportFileType.SkanItCloud ? Path.GetDirectoryName(path) : path) : items[0].FilePath;

            var sessions = service.Import(store.User, importPath, items, type).ToList();
            Assert.Equal(new[] { "Native run", "Other run" }, sessions.Select(s => s.Name));
            var session = sessions[0];
            // Verified, Expired and Modified are dropped here, leaving only ReadOnly outside DDE.
            Assert.Equal(SessionState.ReadOnly, session.State);
            // Imported sessions get new ids, so importing the same export twice cannot collide
            // with the sessions already stored.
            Assert.NotEqual(content.Sessions[0].Id, session.Id);
            Assert.Equal(new[] { "start", "end" }, session.ExecutionLogs.Select(l => l.Message));
            // The test expects the file to remain after a native import and to be gone after a
            // cloud import.
            Assert.Equal(type == ImportFileType.Native, File.Exists(path));
        }

        [Theory]
        [InlineData(false, 2, false)]
        [InlineData(true, 2, false)]
        [InlineData(false, 1, true)]
        public void NativeExportOfNewerVersionOrChangedContentIsNotImportable(bool legacy, int versionMajor, bool tamper)
        {
            var store = new TestStore();
            var path = ImportFiles.NewPath("export.skax");
            if (legacy)
            {
                ImportFiles.NativeLegacy(path, Content(("Native run", null)), versionMajor);
            }
            else
            {
                ImportFiles.NativeCurrent(path, Content(("Native run", null)), versionMajor, tamper);
            }

            // A refused export is still listed as an item, but with CanImport and Validated both
            // false.
            var item = Assert.Single(Service(store).GetImportItemsFromExportData(path));
            Assert.False(item.CanImport || item.Validated);
        }

        [Fact]
        public void DdeImportVerifiesSignaturesAndAuditTrailsAndRefusesATamperedOne()
        {
            var store = new TestStore(ApplicationVersion.DDE);
            var exporter = TestStore.NewUser("exporter");
            AuditTrailSession Audit(bool tamper)
            {
                // The dump bytes are arbitrary; only their signature matters to this test.
                var audit = new AuditTrailSession { Id = Guid.NewGuid(), UserId = exporter.Id, DataDump = new DataDump { Id = Guid.NewGuid(), CompressedXml = new byte[] { 1, 2, 3 } } };
                CryptoProvider.AddSignatures(audit.DataDump, exporter);
                // When tamper is true, one bit of the first byte is flipped after signing, so the
                // stored signature no longer matches the dump; otherwise XOR with 0 leaves it
                // unchanged.
                audit.DataDump.CompressedXml[0] ^= (byte)(tamper ? 1 : 0);
                return audit;
            }

            // The exported user record carries the exporter's public key along with the file, for
            // checking that user's signatures on import.
            var exported = new User { Id = exporter.Id, Name = exporter.Name, Sid = exporter.Sid, DomainName = exporter.DomainName, FullName = exporter.FullName, PublicKey = exporter.PublicKey };
            var service = Service(store);
            foreach (var tamper in new[] { false, true })
            {
                var content = Content(("Signed run", Audit(tamper)));
                content.Users.Add(exported);
                var signature = new SessionSignature { Id = Guid.NewGuid(), SessionId = content.Sessions[0].Id, UserId = exporter.Id, DataDump = new DataDump { Id = Guid.NewGuid(), CompressedXml = new byte[] { 4 } } };
                CryptoProvider.AddSignatures(signature.DataDump, exporter);
                content.SessionSignatures.Add(signature);
                var path = ImportFiles.NewPath("export.skax");
                ImportFiles.NativeCurrent(path, content, signer: exporter);
                var items = service.GetImportItemsFromExportData(path).ToList();
                // The file as a whole still validates when the audit dump is changed, because only
                // the audit dump was altered and the file is signed afterwards.
                Assert.True(items.Single().Validated);
                if (tamper)
                {
                    // The changed audit dump is caught only during Import, which throws
                    // CryptographicException instead of storing a session.
                    Assert.Throws<CryptographicException>(() => service.Import(store.User, items[0].FilePath, items, ImportFileType.Native, "imported"));
                    continue;
                }

                var session = Assert.Single(service.Import(store.User, items[0].FilePath, items, ImportFileType.Native, "imported"));
                // In DDE, Expired and Modified are kept and only Verified is dropped, unlike the
                // non-DDE import above.
                Assert.Equal(SessionState.ReadOnly | SessionState.Expired | SessionState.Modified, session.State);
                // The exporter's full name is resolved from the user record shipped in the export.
                Assert.Equal(exporter.FullName, session.AuditTrailSessions[0].UserFullName);
                // Import appends its own audit entry after the exported one, carrying the
                // importing user and the comment passed to Import.
                Assert.Equal((AuditTrailActionType.Import, store.User.Id, "imported"), (session.AuditTrailSessions[1].ActionType, session.AuditTrailSessions[1].UserId, session.AuditTrailSessions[1].Comment));
                // The new import audit entry is signed as well.
                Assert.NotNull(session.AuditTrailSessions[1].DataDump.Signature);
                Assert.Equal(exporter.DomainName, Assert.Single(session.Signatures).UserDomainName);
            }

            // An export that carries no signature is not valid in DDE, in either form.
            foreach (var signer in new[] { null, exporter })
            {
                var current = ImportFiles.NewPath("export.skax");
                ImportFiles.NativeCurrent(current, Content(("Run", null)), signer: signer);
                var legacy = ImportFiles.NewPath("legacy.skax");
                ImportFiles.NativeLegacy(legacy, Content(("Run", null)), signer: signer);
                // Both the current and the legacy form validate only when the file was written
                // with a signer.
                Assert.All(new[] { current, legacy }, path => Assert.Equal(signer != null, service.GetImportItemsFromExportData(path).Single().Validated));
            }
        }
    }
}
