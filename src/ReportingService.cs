/*
 * Turns instrument export files into import items and domain sessions. ImportFileType picks one of
 * three readers. The native reader handles a compressed export, checking the application file
 * version, a RIPEMD-160 content hash and, in the DDE edition, signatures. The GoExport reader
 * parses a tab-separated text file by line number. The Sky readers query a SQLite database's
 * run-log, measurement-parameter and measurement tables in that order. Import works on the items
 * produced by GetImportItemsFromExportData, since the native path reads FilePath and Encoding that
 * listing stamped on them; step objects come from a per-product SessionServiceForReporting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Brimerel.MIP.Platform.ApplicationServices.Resources;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Security;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    public class ReportingService : BaseService, IReportingService
    {
        #region Private members

        /// <summary>
        /// Supplies the per-product SessionServiceForReporting used by the GO and Sky parsers, and
        /// decides each listed item's CanImport from its product id.
        /// </summary>
        private readonly IServiceCreatorForReporting _serviceCreator;
        /// <summary>
        /// Creates the IXmlProvider that reads import items and sessions out of native export
        /// streams and directories.
        /// </summary>
        private readonly IReportingProviderCreator _providerCreator;
        private readonly ISessionService _platformSessionService;
        private readonly ISessionBrowserService _browserService;
        /// <summary>
        /// Looks up plate templates by id when GO and Sky imports build their plate layouts.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly IAuditTrailService _auditService;
        /// <summary>
        /// Handed to the XML provider when it rebuilds native sessions.
        /// </summary>
        private readonly IDomainTypeCatalog _catalog;
        /// <summary>
        /// Receives the error written when listing yields null and when GO parsing throws.
        /// </summary>
        private ILog _log;

        /// <summary>
        /// Any GO line containing this text ends parsing at once, whether it is met among the
        /// header rows or in the result blocks.
        /// </summary>
        private const string GoChecksum = "Checksum";
        private const string GoSessionExtension = ".PLA";
        /// <summary>
        /// A GO result cell containing this marker anywhere is not parsed as a number; it is stored
        /// as GoOverRangeValue with Saturation set.
        /// </summary>
        private const string GoMeasurementOverRangeIndicator = "#";
        private const double GoOverRangeValue = 6d;
        /// <summary>
        /// Values of the MeasurementType element in Sky parameter XML; they choose the protocol
        /// shape and how measurement rows map to steps.
        /// </summary>
        private const string MuSkyEndpoint = "Endpoint";
        private const string MuSkyKenetic = "Kinetic";
        private const string MuSkySpectra = "Spectrum";

        private static readonly string[] GoFormats =
        {
            "dd-MM-yyyy HH:mm:ss",
            "dd/MM/yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "MM/dd/yyyy HH:mm:ss"
        };

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the dependencies only; the base class receives log, event publisher and
        /// authorization, and Authorization later decides the DDE checks and the default user.
        /// </summary>
        public ReportingService(IReportingProviderCreator providerCreator, IServiceCreatorForReporting serviceCreator,
            ISessionService platformSessionService, ISessionBrowserService sessionBrowserService, ISettingsService settingsService, IAuditTrailService auditService,
            IDomainTypeCatalog typeCatalog, ILog log, IEventPublisher eventPublisher , IAuthorization authorization) : base(log, eventPublisher, authorization)
        {
            _serviceCreator = serviceCreator;
            _platformSessionService = platformSessionService;
            _browserService = sessionBrowserService;
            _settingsService = settingsService;
            _auditService = auditService;
            _providerCreator = providerCreator;
            _catalog = typeCatalog;
            _log = log;
        }

        #endregion

        #region IApplicationService Methods

        /// <summary>
        /// Lists what an export file contains without importing it. The GO and Sky readers return
        /// null for unrecognized or unreadable files, which is logged and passed on. The native
        /// reader instead returns a single item with CanImport and Validated false when its checks
        /// fail.
        /// </summary>
        public IEnumerable<ImportItem> GetImportItemsFromExportData(string path, ImportFileType importType = ImportFileType.Native)
        {
            IEnumerable<ImportItem> items;

            switch (importType)
            {
                case ImportFileType.GoExport:
                    items =  GetImportItemsFromMultiskanGOImportData(path);
                    break;

                case ImportFileType.SkyIpExport:
                    // Both Sky variants share one reader and differ only in the product id written
                    // onto the item.
                    items = GetImportItemsFromSkyImportData(path, (short) ProductId.MultiskanSkyHid);
                    break;

                case ImportFileType.SkyUsbExport:
                    items = GetImportItemsFromSkyImportData(path, (short)ProductId.MultiskanSkyUsb);
                    break;
                
                default:
                    items = GetImportItemsFromSkanitImportData(path);
                    break;
            }

            if (items == null)
            {
                // Only a null result is logged; an invalid-item list from the native reader is
                // returned without a log entry.
                _log.Write(LogLevel.Error,"Error while parsing import data.",null);
            }

            return items;
        }

        /// <summary>
        /// Imports sessions from items listed earlier with the same ImportFileType, because each
        /// type treats filesPath differently: a file for GO and Sky, and a file or an extracted
        /// directory for the native reader.
        /// </summary>
        public IEnumerable<Session> Import(User user, string filesPath, IEnumerable<ImportItem> importItems, ImportFileType importType = ImportFileType.Native, string message = null)
        {
            if (importType == ImportFileType.GoExport)
            {
                return MultiskanGOSessionImport(user, filesPath, importItems, message);
            }
            if (importType == ImportFileType.SkyUsbExport || importType == ImportFileType.SkyIpExport)
            {
                return MultiskanSkySessionImport(user, filesPath, importItems,importType, message);
            }
            // SkanItCloud uses the native reader but reads a file named cloudS inside filesPath
            // and deletes filesPath afterwards.
            var isCloudImport = (importType == ImportFileType.SkanItCloud);
            return SkanItSessionImport(user, filesPath, importItems, isCloudImport, message);
        }

        #endregion

        #region IReportingService Methods

        public bool SaveVerificationSession(Session session)
        {
            return true;
        }

        /// <summary>
        /// The step factories are reached through SessionServiceForReporting; this base version
        /// throws, so calls succeed only on a derived class that overrides them.
        /// </summary>
        public virtual Step CreateShakeStep(TimeSpan? duration)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual Step CreateMeasurementStep(int measurementType)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual Step CreateResultStep(int measurementType)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual void SetMeasurementMode(Step step, int mode)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual void AddWavelength(Step step, int wavelength)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual void AddStartWavelength(Step step, int wavelength)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual void AddEndWavelength(Step step, int wavelength)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        public virtual void AddStep(Step step, int wavelengthStep)
        {
            throw new NotImplementedException("Must be implemented in derived class.");
        }

        #endregion

        #region Instrument methods

        /// <summary>
        /// Builds an in-memory snapshot instrument for an imported session from a serial number and
        /// firmware version. It gets filter, well-plate-type and filter-based absorbance modules in
        /// every case, plus an incubator module when the serial ends with upper-case C; e.g.
        /// 'AB123C' yields four modules and 'AB123' three. serialNumber must not be null because
        /// EndsWith is called on it.
        /// </summary>
        protected Instrument CreateMultiskanInstrument(string serialNumber, int majorVersion, int minorVersion, int build, short productId)
        {
            // Note this is a dummy for the report.
            var instrument = new Instrument
            {
                Id = Guid.NewGuid(),
                InstrumentType = InstrumentIdentification.GetInstrumentType(productId),
                SerialNumber = serialNumber,
                IsSnapshot = true,
                MajorVersion = majorVersion,
                MinorVersion = minorVersion,
                Build = build
            };

            var filterModule1 = new InstrumentModule { Id = Guid.NewGuid(), InstrumentModuleType = InstrumentModuleType.Filters };
            instrument.InstrumentModules.Add(filterModule1);

            var wellplateModule = new InstrumentModule { Id = Guid.NewGuid(), InstrumentModuleType = InstrumentModuleType.WellPlateType };
            instrument.InstrumentModules.Add(wellplateModule);

            var measurementModes = new InstrumentModule
            {
                Id = Guid.NewGuid(),
                InstrumentModuleType = InstrumentModuleType.MeasurementTechnology,
                MeasurementTechnologyTypes = MeasurementTechnologyTypes.FilterBased,
                MeasurementMethods = MeasurementMethods.Absorbance
            };
            instrument.InstrumentModules.Add(measurementModes);

            // Power saving is switched off and marked as set; the settings are applied before the
            // incubator temperature is zeroed.
            var extraSettings = new ExtraInstrumentSettings()
            {
                PowerSave = new PowerSave()
                {
                    Mode = PowerSaveMode.None,
                    UiDelay = 0,
                },
                PowerSaveSet = true
            };
            
            if (serialNumber.EndsWith("C"))
            {
                var incubatorModule = new InstrumentModule { Id = Guid.NewGuid(), InstrumentModuleType = InstrumentModuleType.Incubator };
                instrument.InstrumentModules.Add(incubatorModule);
            }

            instrument.UpdateExtraSettings(extraSettings);
            instrument.IncubatorSetTemperature = 0;
            return instrument;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads a legacy native header from a decompressed stream laid out as a 4-byte length,
        /// that many bytes of UTF-8 XML for an ExportFileInfo, then the content. Returns null when
        /// the length is out of range, the XML fails, the file is newer than this application, or
        /// DDE signatures over the content fail. On success the stream sits just after the XML;
        /// e.g. 10,000 bytes with length 1,200 puts XML at bytes 4 to 1203 and leaves position
        /// 1204.
        /// </summary>
        private static ExportFileInfo GetAndValidateValidateExportHeader(Stream xmlStream, bool isDdeVersion)
        {
            var sizeBuffer = new byte[4];
            xmlStream.Read(sizeBuffer, 0, 4);
            // BitConverter reads the length in the machine's byte order.
            var headerSize = BitConverter.ToInt32(sizeBuffer, 0);
            // The length must fit in what remains after the 4 prefix bytes; a negative or larger
            // value means there is no header, and the stream is rewound to 0.
            if (headerSize < 0 || headerSize > xmlStream.Length - 4)
            {
                xmlStream.Position = 0;
                return null;
            }
            var xmlBuffer = new byte[headerSize];
            xmlStream.Read(xmlBuffer, 0, headerSize);
            var xmlContent = Encoding.UTF8.GetString(xmlBuffer);
            // Deserialization failures are caught and reported as null after rewinding the stream.
            var serializer = new XmlSerializer(typeof(ExportFileInfo));
            ExportFileInfo infoObject;

            using (StringReader textStream = new StringReader(xmlContent))
            {
                try
                {
                    infoObject = serializer.Deserialize(textStream) as ExportFileInfo;
                }
                catch (Exception)
                {
                    xmlStream.Position = 0;
                    return null;
                }
            }

            if (infoObject == null)
            {
                return null;
            }

            // Versions are compared with the running assembly's file version: a higher major, or
            // an equal major with a higher minor, is rejected; e.g. with 3.1 installed, files 3.2
            // and 4.0 fail while 2.9 and 3.1 pass.
            var fileVersionInfo = CommonHelpers.GetAssemblyFileVersion();
            
            if (infoObject.FileVersionMajor > fileVersionInfo.FileMajorPart)
            {
                return null;
            }

            if (infoObject.FileVersionMajor == fileVersionInfo.FileMajorPart &&
                infoObject.FileVersionMinor > fileVersionInfo.FileMinorPart)
            {
                return null;
            }

            if (isDdeVersion)
            {
                // Everything after the header XML is the signed content, checked against the
                // signatures listed in the header.
                var signatureBufferLength = ((int) xmlStream.Length - 4 - headerSize);
                var signBuffer = new byte[signatureBufferLength];
                xmlStream.Read(signBuffer, 0, signatureBufferLength);
                if (!CryptoProvider.ValidateExportedSignatures(signBuffer, infoObject.Signatures))
                {
                    return null;
                }
            }

            // Seeks back to just after the XML so the provider reads the content from its start,
            // whether or not the DDE check consumed it.
            xmlStream.Position = 4 + headerSize;

            return infoObject;
        }

        private static Tuple<bool,string> GetMuGOSessionName (Stream importStream)
        {
            using (StreamReader reader = new StreamReader(importStream))
            {
                const int extensionRow = 3;
                const int runNameRow = 6;
                // lineCounter is 1-based and counts blank lines too, so rows are found by absolute
                // line number.
                var line = reader.ReadLine();
                var lineCounter = 1;
                
                while (line != null)
                {
                    if (lineCounter == extensionRow)
                    {
                        var splitValues = line.Split('\t');
                        if (splitValues.GetLength(0) < 1)
                        {
                            return new Tuple<bool,string>(false,string.Empty);
                        }

                        if (!splitValues[0].ToUpper().Contains(GoSessionExtension))
                        {
                            return new Tuple<bool,string>(false,string.Empty);
                        }

                    }

                    if (lineCounter == runNameRow)
                    {
                        var splitValues = line.Split('\t');
                        if (splitValues.GetLength(0) >= 5)
                        {
                            return new Tuple<bool, string>(true, ParseMuGOSessionName(splitValues[4]));
                        }

                        return new Tuple<bool, string>(false, string.Empty);
                    }
                    line = reader.ReadLine();
                    lineCounter++;
                }

                return new Tuple<bool, string>(false, string.Empty);
            }
        }

        /// <summary>
        /// Removes asterisks, trims, then turns every character the platform forbids in file names
        /// into a space; e.g. '*Run:1*' becomes 'Run:1' and then, on Windows where ':' is invalid,
        /// 'Run 1'.
        /// </summary>
        private static string ParseMuGOSessionName(string str)
        {
            var sessionName = str.Replace('*', ' ').Trim();
            var invalidCharacters = new string(System.IO.Path.GetInvalidFileNameChars());

            // The invalid characters are escaped so that characters with meaning inside a regex
            // character class cannot break the pattern.
            Regex reg = new Regex(String.Format("[{0}]", Regex.Escape(invalidCharacters)));

            return reg.Replace(sessionName, " ");
        }


        /// <summary>
        /// Reads the file into memory and returns a single GoExport item named by
        /// GetMuGOSessionName, or null when the file is not recognized or anything throws. The item
        /// is marked importable and validated without further checks.
        /// </summary>
        private static IEnumerable<ImportItem> GetImportItemsFromMultiskanGOImportData(string path)
        {
            ImportItem item = null;

            try
            {
                using (System.IO.Stream importStream = CommonHelpers.GetMemStream(path))
                {
                    // GetMuGOSessionName disposes the stream it is given, which here is the one
                    // returned by Copy(false).
                    var muGoSessionName = GetMuGOSessionName(importStream.Copy(false));

                    if (muGoSessionName.Item1)
                    {
                        item = new ImportItem
                        {
                            Name = muGoSessionName.Item2,
                            ProductId = (short) ProductId.MultiskanGoHid,
                            CanImport = true,
                            Validated = true,
                            Type = "Session",
                            InstrumentType = InstrumentIdentification.GetInstrumentName((short) ProductId.MultiskanGoHid)
                        };
                    }
                }
            }
            catch (Exception)
            {
                item = null;
            }

            return item == null ? null : new List<ImportItem> { item };
        }

        /// <summary>
        /// Returns a single item named by the RunName of the first measurement-parameters row in a
        /// Sky SQLite export, or null when the database cannot be read, the XML lacks a model
        /// element or a run name, or anything throws.
        /// </summary>
        private static IEnumerable<ImportItem> GetImportItemsFromSkyImportData(string path, short productId)
        {

            ImportItem item = null;

            try
            {
                // MSkyDBConnection.ConnectionString is a format string whose placeholder receives
                // the database file path.
                using (var connection = new SQLiteConnection(string.Format(MSkyDBConnection.ConnectionString,path)))
                {
                    connection.Open();
                    using (var table = new DataTable())
                    {
                        using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(MeasurementParameters.Sql, connection))
                        {
                            adapter.Fill(table);
                            // Only the first row's parameters column is used; an empty table
                            // throws here and the catch turns that into null.
                            var measurementParameters = table.Rows[0][MeasurementParameters.Parameters].ToString();

                            if (!string.IsNullOrWhiteSpace(measurementParameters))
                            {
                                string runName = null;
                                var model = false;
                                // The column holds XML text, which is re-encoded as UTF-16 bytes
                                // (Encoding.Unicode) for the reader.
                                using (var reader = new System.Xml.XmlTextReader(new MemoryStream(Encoding.Unicode.GetBytes(measurementParameters))))
                                {
                                    while (reader.Read())
                                    {
                                        // The scan stops at the first RunName, so a RunName met
                                        // before any MeasurementParametersModel element leaves
                                        // model false and no item is produced.
                                        if (reader.Name == "MeasurementParametersModel")
                                        {
                                            model = true;
                                        }
                                        else if (reader.Name == "RunName")
                                        {
                                            // Advances onto the element's text node; an empty
                                            // RunName leaves an empty value, and the item is
                                            // skipped.
                                            reader.Read();
                                            runName = reader.Value;
                                            break;
                                        }
                                    }
                                }

                                if (model && !string.IsNullOrWhiteSpace(runName))
                                {
                                    item = new ImportItem
                                    {
                                        Name = runName,
                                        ProductId = productId,
                                        CanImport = true,
                                        Validated = true,
                                        Type = "Session",
                                        InstrumentType = InstrumentIdentification.GetInstrumentName(productId)
                                    };
                                }
                                
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                item = null;
            }
            
            return item == null ? null : new List<ImportItem> { item };
        }

        /// <summary>
        /// Reads the header file h0 from an extracted export directory, decoding it with the
        /// encoding recorded on the items during listing, and copies versions, signatures and users
        /// into an ExportFileInfo. Returns null when h0 is absent or does not deserialize; the
        /// version and hash checks are not repeated here.
        /// </summary>
        private ExportFileInfo GetLegacyExportFileInfo(string extractedFilesPath, Encoding enc)
        {
            var serializer = new XmlSerializer(typeof(ExportFileInfoNew));
            ExportFileInfo info = null;

            var xmlFile = Path.Combine(extractedFilesPath, "h0");

            if (!File.Exists(xmlFile))
            {
                return null;
            }
            using (StringReader textStream = new StringReader(enc.GetString(File.ReadAllBytes(xmlFile))))
            {
                try
                {
                    var infoObject = serializer.Deserialize(textStream) as ExportFileInfoNew;
                    if (infoObject != null)
                    {
                        info = new ExportFileInfo
                        {
                            FileVersionMajor = infoObject.FileVersionMajor,
                            FileVersionMinor = infoObject.FileVersionMinor,
                            Signatures = infoObject.Signatures,
                            Users = infoObject.Users
                        };
                    }
                }
                catch (Exception)
                {
                    // Do nothing.
                }

            }

            return info;
        }

        /// <summary>
        /// Validates an extracted-format native export and returns its items through items. It
        /// deserializes the header, applies the version rule, extracts the content, recomputes the
        /// content hash in the stored form, stamps each item with the header encoding and
        /// extraction directory, checks DDE signatures, and lastly compares hashes. items is
        /// already set once the version check passes, even if a later check returns false.
        /// </summary>
        private bool ValidateExportFileInfo(string path,bool isDdeVersion,out List<ImportItem> items)
        {

            var serializer = new XmlSerializer(typeof(ExportFileInfoNew));
            ExportFileInfoNew info;
            items = null;
            Encoding enc;
            
            using (StreamReader streamReader = CompressionMethods.GetHeaderStream(path))
            {
                // Captured before the reader is disposed so that GetLegacyExportFileInfo can later
                // decode h0 with the same encoding.
                enc = streamReader.CurrentEncoding;

                try
                {
                    info = serializer.Deserialize(streamReader) as ExportFileInfoNew;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            if (info == null)
            {
                return false;
            }

            // Same version rule as in GetAndValidateValidateExportHeader: newer major, or same
            // major and newer minor, is rejected.
            var fileVersionInfo = CommonHelpers.GetAssemblyFileVersion();

            if (info.FileVersionMajor > fileVersionInfo.FileMajorPart)
            {
                return false;
            }

            if (info.FileVersionMajor == fileVersionInfo.FileMajorPart &&
                info.FileVersionMinor > fileVersionInfo.FileMinorPart)
            {
                return false;
            }

            items = info.ImportItems;

            // Extraction happens before the hash check, so the extraction directory exists even
            // when validation later fails.
            var extractedContentPath = CompressionMethods.ExtractFiles(path);

            var hashStr = string.Empty;

            // Two stored hash forms are accepted: a Base64 string matched against
            // GetHeaderHashBase64 (28 characters for the 20-byte digest), or otherwise the raw
            // digest bytes read as a 10-character UTF-16 string.
            if (IsBase64(info.HashString))
            {
                hashStr = GetHeaderHashBase64(extractedContentPath);
            }
            else
            {
                var hash = GetHeaderHash(extractedContentPath);
                hashStr = Encoding.Unicode.GetString(hash);
            }

            foreach (var  item in items)
            {
                // SkanItSessionImport reads these from the first item: a non-empty FilePath makes
                // it read the extracted directory instead of the archive.
                item.Encoding = enc;
                item.FilePath = extractedContentPath;
            }

            // In DDE the header's signatures must verify the content files, taken in the order they are hashed.
            if (isDdeVersion && !CryptoProvider.ValidateExportedSignatures(CommonHelpers.Combine(new DirectoryInfo(extractedContentPath).GetFiles("x*")
                    .OrderBy(f => f.Name, StringComparer.Ordinal).Select(f => File.ReadAllBytes(f.FullName)).ToList()), info.Signatures))
            {
                return false;
            }

            // Ordinal, case-sensitive comparison, so the recomputed hash must match the stored
            // text exactly.
            return info.HashString.Equals(hashStr);
        }

        /// <summary>
        /// Lists the items of a native export in either of two layouts.
        /// CompressionMethods.NotLegacy selects the extracted-directory format checked by
        /// ValidateExportFileInfo; otherwise the file is decompressed in memory and its
        /// length-prefixed header checked. A failed check yields one item with CanImport and
        /// Validated false rather than null, so callers can show the file as invalid.
        /// </summary>
        private IEnumerable<ImportItem> GetImportItemsFromSkanitImportData(string path)
        {
            if (CompressionMethods.NotLegacy(path))
            {
                List<ImportItem> items;
                if (!ValidateExportFileInfo(path, Authorization.ApplicationVersion == ApplicationVersion.DDE, out items))
                {
                    return new List<ImportItem> {new ImportItem {CanImport = false, Validated = false}};
                }
                foreach (var item in items)
                {
                    // Every item of a validated file is Validated, but only those whose product id
                    // has a container are importable; SkanItSessionImport drops the rest.
                    item.CanImport = _serviceCreator.IsProductIdSupported(item.ProductId);
                    item.Validated = true;
                    item.Type = typeof(Session).Name;
                    item.IsLegacy = false;
                    // Falls back to the name derived from the product id when the header left
                    // InstrumentType null or empty.
                    if (item.InstrumentType == null || (item.InstrumentType != null && string.IsNullOrEmpty(item.InstrumentType)))
                    {
                        item.InstrumentType = InstrumentIdentification.GetInstrumentName(item.ProductId);
                    }
                }
                return items;
                
            }
            using (Stream originalStream = CommonHelpers.GetMemStream(path))
            {
                using (Stream xmlStream = CompressionMethods.DecompressStream(originalStream))
                {

                    // Besides validating, this leaves xmlStream just after the header, where
                    // GetImportItems starts reading.
                    if (GetAndValidateValidateExportHeader(xmlStream, Authorization.ApplicationVersion == ApplicationVersion.DDE) == null)
                    {
                        return new List<ImportItem> { new ImportItem { CanImport = false, Validated = false } };
                    }

                    // Legacy items get no FilePath here, which later sends SkanItSessionImport
                    // down its in-memory path.
                    var items =_providerCreator.Create<IXmlProvider>().GetImportItems(xmlStream).ToList();

                    foreach (var item in items)
                    {
                        item.CanImport = _serviceCreator.IsProductIdSupported(item.ProductId);
                        item.Validated = true;
                        item.IsLegacy = true;
                    }
                    if (originalStream != null) originalStream.Close();
                    if (xmlStream != null) xmlStream.Close();
                    return items;
                }
            }
            
        }

        /// <summary>
        /// Rebuilds native sessions for the given items. An empty FilePath on the first item means
        /// the archive at path (or path/cloudS) is read into memory, decompressed and
        /// header-checked; otherwise path is the extracted directory and its h0 header is read.
        /// Returns null when DDE has no user or the header fails, else one session per provider
        /// session, each with a fresh Id. importItems must not be empty, since First() throws on an
        /// empty sequence.
        /// </summary>
        private IEnumerable<Session> SkanItSessionImport(User user, string path,
            IEnumerable<ImportItem> importItems, bool isCloud, string message = null)
        {
            var isItemsPath = string.IsNullOrEmpty(importItems.First().FilePath);
            MemoryStream originalMemoryStream = null;
            Stream decompressStream = null;
            FileStream originalStream = null;

            if (isItemsPath)
            {
                var cloudImportPath = path;
                if (isCloud)
                {
                    cloudImportPath = Path.Combine(path, "cloudS");
                }
                // The file is copied into memory through one buffer of the file's length, so the
                // length must fit in an int.
                originalMemoryStream = new MemoryStream();
                originalStream = new FileStream(cloudImportPath, FileMode.Open, FileAccess.Read);
                var tempBuf = new byte[originalStream.Length];
                originalStream.Read(tempBuf, 0, (int) originalStream.Length);
                originalMemoryStream.Write(tempBuf, 0, (int) originalStream.Length);
                // The content is in memory now, so the file is not kept open while it is read.
                originalStream.Close();
                originalMemoryStream.Position = 0;
                decompressStream = CompressionMethods.DecompressStream(originalMemoryStream);
            }

            // In DDE the caller must name the importing user; the streams opened above are
            // released before returning null.
            var validateUser = Authorization.ApplicationVersion == ApplicationVersion.DDE;
            if(validateUser && user == null)
            {
                if (originalMemoryStream != null) { originalMemoryStream.Close(); originalMemoryStream.Dispose(); }
                if(decompressStream != null) { decompressStream.Close(); decompressStream.Dispose(); }
                if(originalStream != null) { originalStream.Close(); originalStream.Dispose(); }
                return null;
            }

            ExportFileInfo exportData;
            if (isItemsPath && decompressStream != null)
            {
                // validateUser doubles as the DDE flag, so content signatures are checked only in
                // DDE.
                exportData = GetAndValidateValidateExportHeader(decompressStream, validateUser);
            }
            else
            {
                // The encoding comes from the first item, which ValidateExportFileInfo set to the
                // header's encoding for every item.
                exportData = GetLegacyExportFileInfo(path, importItems.First().Encoding);
            }
            if (exportData == null)
            {
                if (originalMemoryStream != null) { originalMemoryStream.Close(); originalMemoryStream.Dispose(); }
                if (decompressStream != null) { decompressStream.Close(); decompressStream.Dispose(); }
                if (originalStream != null) { originalStream.Close(); originalStream.Dispose(); }
                return null;
            }

            // Outside DDE a missing user falls back to the current user.
            if (user == null)
            {
                user = Authorization.GetCurrentUser();
            }

            // Items that failed the product-support check during listing are skipped rather than
            // rejected.
            var items = importItems.Where(item => item.CanImport).ToList();
            IXmlProvider xmlProvider = _providerCreator.Create<IXmlProvider>();

            ISessionsRoot resultSet;
            if (isItemsPath)
            {
                // The provider reads from the position the header check left; the streams are
                // closed only after it returns.
                resultSet = xmlProvider.GetImportedSessions(items, decompressStream, _catalog);
                if (originalMemoryStream != null) { originalMemoryStream.Close(); originalMemoryStream.Dispose(); }
                if (decompressStream != null) { decompressStream.Close(); decompressStream.Dispose(); }
                if (originalStream != null) { originalStream.Close(); originalStream.Dispose(); }
                // For cloud imports path is a temporary directory holding cloudS, so the whole
                // directory is removed.
                if (isCloud)
                {
                    DeteteTempDir(path);
                }
            }
            else
            {
                resultSet = xmlProvider.GetImportedSessionsNew(items, path, _catalog);
                // The extracted directory is removed after reading; a failed delete is only
                // written to the console.
                DeteteTempDir(path);
            }

            var result = new List<Session>();
            foreach (var session in resultSet.Sessions)
            {
                // Every imported session loses the Verified flag, whatever the export recorded.
                if (session.State.HasFlag(SessionState.Verified))
                {
                    session.State &= ~SessionState.Verified;
                }

                // Audit entries and signatures are matched to the session by its exported Id,
                // which is why the new Id is assigned only at the end of this loop.
                if (validateUser)
                {
                    foreach (var auditTrailSession in resultSet.AuditTrailSessions.Where(s => s.SessionId.Equals(session.Id)).ToList())
                    {
                        // Each entry must have an exported user with its user id, or the whole
                        // import throws. CryptoProvider.VerifyDataAndSelectKeyAndUser checks the
                        // entry's data dump against those users and returns the one whose domain
                        // name, full name and SID are copied onto the entry.
                        var usr = resultSet.Users.Where(u => u.Id == auditTrailSession.UserId);
                        if (!usr.Any())
                        {
                            throw new Exception("Not valid user found for DDE import");
                        }

                        var usedUser = CryptoProvider.VerifyDataAndSelectKeyAndUser(auditTrailSession.DataDump, usr);
                        auditTrailSession.UserDomainName = usedUser.DomainName;
                        auditTrailSession.UserFullName = usedUser.FullName;
                        auditTrailSession.UserSid = usedUser.Sid;
                        session.AddAuditTrailSession(auditTrailSession);
                    }

                    
                    // create extra audit trail
                    var tracker = new SessionTracker(user, null, session, message, true,false);
                    // The import itself is recorded as an Import-type audit entry, added after the
                    // entries carried over from the export.
                    tracker.AuditTrail.ActionType = AuditTrailActionType.Import;
                    session.AddAuditTrailSession(tracker.AuditTrail);

                    // Signatures use the same user lookup, but only the selected user's domain
                    // name is copied.
                    foreach (var signature in resultSet.SessionSignatures.Where(s => s.SessionId.Equals(session.Id)).ToList())
                    {
                        var usr = resultSet.Users.Where(u => u.Id == signature.UserId);
                        if (!usr.Any())
                        {
                            throw new Exception("Not valid user found for DDE import");
                        }
                        var validateResult = CryptoProvider.VerifyDataAndSelectKeyAndUser(signature.DataDump, usr);
                        signature.UserDomainName = validateResult.DomainName;
                        session.AddSignature(signature);
                    }
                }
                else
                {
                    // Outside DDE the Expired and Modified flags are dropped as well, besides
                    // Verified.
                    if (session.State.HasFlag(SessionState.Expired))
                    {
                        session.State &= ~SessionState.Expired;
                    }

                    if (session.State.HasFlag(SessionState.Modified))
                    {
                        session.State &= ~SessionState.Modified;
                    }
                }

                if (session.ExecutionLogs != null && session.ExecutionLogs.Any())
                {
                    // Logs are put in EntryTime order; List.Sort is not stable, so entries with
                    // equal times may change places.
                    session.ExecutionLogs.Sort((a, b) => a.EntryTime.CompareTo(b.EntryTime));
                }

                // A fresh Id per session, so importing the same export twice gives distinct
                // sessions.
                session.Id = Guid.NewGuid();
                result.Add(session);
            }

            return result;
        }

        /// <summary>
        /// Imports the single session of a GoExport file. DDE requires a user; otherwise a missing
        /// user becomes the current user. Returns null only for DDE without a user, and an empty
        /// list when parsing fails.
        /// </summary>
        private IEnumerable<Session> MultiskanGOSessionImport(User user,string importFilePath, IEnumerable<ImportItem> importItems, string message = null)
        {
            if (Authorization.ApplicationVersion == ApplicationVersion.DDE)
            {
                if (user == null)
                {
                    return null;
                }
            }

            if (user == null)
            {
                user = Authorization.GetCurrentUser();
            }

            var sessions = new List<Session>();

            using (MemoryStream originalMemoryStream = new MemoryStream())
            {
                using (FileStream originalStream = new FileStream(importFilePath,FileMode.Open, FileAccess.Read))
                {
                    // The file stays open until parsing ends, because the parse runs inside its
                    // using block.
                    var tempBuf = new byte[originalStream.Length];
                    originalStream.Read(tempBuf, 0, (int)originalStream.Length);
                    originalMemoryStream.Write(tempBuf, 0, (int)originalStream.Length);
                    originalMemoryStream.Position = 0;

                    var session = GetMuGOSession(user, originalMemoryStream);

                    if (session != null)
                    {
                        sessions.Add(session);
                    }
                }
            }

            return sessions;
        }

        /// <summary>
        /// Parses with the GO product's SessionServiceForReporting, disposed with its container
        /// once parsing ends; the two template ids are the ones row 7 selects for 96- and 384-well
        /// plates.
        /// </summary>
        private Session GetMuGOSession(User user, Stream importStream)
        {
            var standard96TestPlateTemplateId = new Guid("3ACBA95D-98CF-4BBD-BD07-911533130D00");
            var standard384TestPlateTemplateId = new Guid("2AF2FC4F-B0AA-4527-84D9-99E6D046AB88");

            Session session;
            using (var sessionService = _serviceCreator.GetSessionService((short)ProductId.MultiskanGoHid))
            {
                using (StreamReader reader = new StreamReader(importStream))
                {
                    session = ParseMuGOSession(user, standard96TestPlateTemplateId,
                        standard384TestPlateTemplateId, sessionService, reader);
                }
            }

            return session;
        }

        private Session ParseMuGOSession(User user, Guid standard96TestPlateTemplateId,
            Guid standard384TestPlateTemplateId, SessionServiceForReporting sessionService, StreamReader reader)
        {
            try
            {
                var now = DateTime.UtcNow;

                // The session has one plate, numbered 0, and one sample group.
                const Int32 GoPlateNumber = 0;

                // Create session object
                var session = new Session
                {
                    Id = Guid.NewGuid(),
                    User = user,
                    Results = new List<Result>(),
                    ExecutionLogs = new List<ExecutionLog> {new ExecutionLog { Id = Guid.NewGuid(), Message = ApplicationServices.Resources.ApplicationServices.InstrumentSessionImportLogMessage, EntryTime = now, MessageType = (int)SessionAuditTrailMessage.SESSION_IMPORTED }},
                    Protocol = new Protocol { Id = Guid.NewGuid() },
                    PlateLayout = new PlateLayout
                    {
                        Id = Guid.NewGuid(),
                        Plates = new List<Plate>
                        {
                            new Plate
                            {
                                Id = Guid.NewGuid(),
                                PlateNumber = GoPlateNumber,
                                Name = ApplicationServices.Resources.ApplicationServices.MuGoImportDefaultPlate,
                                Wells = new List<Well>()
                            }
                        }
                    }
                };

                // Create a sample group
                var sampleGroup = new SampleGroup
                {
                    Id = Guid.NewGuid(),
                    Name = "SG1"
                };

                session.PlateLayout.SampleGroups.Add(sampleGroup);

                session.State = SessionState.ReadOnly;

                Step step = null;
                var measurementMode = MultiskanMeasurementMode.NotDefined;
                var measurementType = MultiskanMeasurementType.NotDefined;

                var instrumentTimeAsStr = string.Empty;
                int instrumentMajorVersion = 0;
                int instrumentMinorVersion = 0;
                int instrumentBuildVersion = 0;
                int goDateFormat = 0;

                // rowCounter counts every line read, blank ones included, so header rows are found
                // by absolute line number.
                int rowCounter = 0;
                string sLine = string.Empty;
                string[] arrText = new string[10];
                ulong resultIndex = 0;

                do
                {
                    sLine = reader.ReadLine();

                    if (sLine == null)
                    {
                        return session; // End of file, so exit the parsing loop.
                    }

                    rowCounter++;

                    if (!string.IsNullOrEmpty(sLine))
                    {
                        // Check if the end of the file has been reached.
                        if (sLine.IndexOf(GoChecksum) != -1)
                        {
                            return session; //Checksum found ! Instrument reading complete. 
                        }

                        // Fields are tab-separated after trimming; most header rows hold their
                        // value in the fourth field (index 3).
                        arrText = sLine.Trim().Split('\t');

                        switch (rowCounter)
                        {
                            #region Comment

                            // User of instrument File Version. e.g. YYYYMMDD for Go.
                            case 2:
                                break;

                            // Check file extension to verify it is a Multiskan Go file and get the date format.
                            case 3:

                                if (arrText.Length < 3 || 
                                    string.IsNullOrWhiteSpace(arrText[0]) ||
                                    string.IsNullOrWhiteSpace(arrText[2]) ||
                                    !arrText[0].ToUpper().Contains(GoSessionExtension))
                                {
                                    // File has no extension
                                    return session; 
                                }

                                // int.Parse throws on non-numeric text, which the outer catch
                                // turns into a null session.
                                goDateFormat = int.Parse(arrText[2]);
                                
                                break;

                            // User name to file name
                            case 4:
                                break;

                            // Computer name. e.g. USER-PC
                            case 5:
                                break;

                            // Run proficiency name. e.g. RunGeneral
                            case 6:
                                if (arrText.Length < 4 || string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    return session; // Run name not found
                                }

                                // The name is the fourth field with asterisks turned into spaces;
                                // unlike ParseMuGOSessionName, invalid file-name characters are
                                // kept.
                                session.Name = arrText[3].Replace('*', ' ').Trim();

                                break;

                            #endregion

                            // Plate configuration e.g. 1536.
                            case 7:
                                
                                if (arrText.Length < 4 || string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    return session; // plate configuration not found
                                }

                                PlateTemplate template = null;

                                // Matched by substring: any text containing 96 selects the 96-well
                                // template, otherwise text containing 384 the 384-well one; e.g.
                                // 1536 matches neither and parsing stops with no wells.
                                if (arrText[3].Contains("96"))
                                {
                                    template = _settingsService.GetPlateTemplate(standard96TestPlateTemplateId);
                                }
                                else if(arrText[3].Contains("384"))
                                {
                                    template = _settingsService.GetPlateTemplate(standard384TestPlateTemplateId);
                                }
                                else
                                {
                                    return session; // unknow plate.
                                }

                                session.PlateLayout.DefaultPlateTemplate = template;
                                session.PlateLayout.Plates[0].PlateTemplate = template;
                                
                                // One well per template position, added row by row with x running
                                // fastest; results later find them by (column, row).
                                foreach (var j in Enumerable.Range(0, template.WellCountY))
                                {
                                    foreach (var i in Enumerable.Range(0,  template.WellCountX))
                                    {
                                        session.PlateLayout.Plates[0].Wells.Add(new Well
                                        {
                                            Id = Guid.NewGuid(),
                                            WellLocationX = (UInt16) i,
                                            WellLocationY = (UInt16) j
                                        });
                                    }
                                }
                                break;

                            // Plate comment e.g. # REM #
                            case 8:
                                break;

                            case 9:
                                if (arrText.Length < 4 || string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    // measurement type not found.
                                    return session;
                                }

                                // The integer is cast to the enum unchecked, and the step is added
                                // to the protocol before the type is checked, so a session
                                // returned for an unsupported type still holds the step.
                                measurementType = (MultiskanMeasurementType) (int.Parse(arrText[3]));
                                step = sessionService.CreateMeasurementStep(measurementType);

                                session.Protocol.AddStep(step);

                                // Single, Multiple and Spectrum continue; any other type ends
                                // parsing.
                                if (measurementType != MultiskanMeasurementType.Spectrum && measurementType != MultiskanMeasurementType.Single)
                                {
                                    if (measurementType != MultiskanMeasurementType.Multiple)
                                    {
                                        return session; // No Spectrum measurementType found.
                                    }
                                }

                                break;

                            // Rows 10 to 13 are optional: a missing or non-numeric value is
                            // skipped and parsing goes on.
                            case 10:
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    measurementMode = (MultiskanMeasurementMode)(int.Parse(arrText[3]));

                                    if (step != null)
                                    {
                                        sessionService.SetMeasurementMode(step, measurementMode);
                                    }
                                }

                                break;

                            // For Spectrum, rows 11, 12 and 13 give start wavelength, end
                            // wavelength and wavelength step; for other types each row adds one
                            // more wavelength to the same step.
                            case 11:
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    int wavelength;
                                    if (int.TryParse(arrText[3].Trim(), out wavelength))
                                    {
                                        if (measurementType != MultiskanMeasurementType.Spectrum)
                                        {
                                            sessionService.AddWavelength(step, wavelength);
                                        }
                                        else
                                        {
                                            sessionService.AddStartWavelength(step, wavelength);
                                        }
                                    }
                                }
                                break;

                            case 12:

                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    int wavelength;
                                    if (int.TryParse(arrText[3].Trim(), out wavelength))
                                    {
                                        if (measurementType != MultiskanMeasurementType.Spectrum)
                                        {
                                            sessionService.AddWavelength(step, wavelength);
                                        }
                                        else
                                        {
                                            sessionService.AddEndWavelength(step, wavelength);
                                        }
                                    }
                                }
                                break;

                            case 13:

                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    int wavelength;
                                    if (int.TryParse(arrText[3].Trim(), out wavelength))
                                    {
                                        if (measurementType != MultiskanMeasurementType.Spectrum)
                                        {
                                            sessionService.AddWavelength(step, wavelength);
                                        }
                                        else
                                        {
                                            sessionService.AddStep(step, wavelength);
                                        }
                                    }
                                }
                                break;

                            // The value is split at its last space into a description and a
                            // version, e.g. 'Foo Bar 1.2.38' gives description 'Foo Bar' and
                            // version 1, 2, 38; absent parts stay 0 and a non-numeric part throws.
                            case 20:
 
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    int last = arrText[3].Trim().LastIndexOf(' ');

                                    if (last != -1)
                                    {
                                        instrumentTimeAsStr = arrText[3].Trim().Substring(0, last);
                                        var version = arrText[3].Trim().Substring(last + 1);
                                        if (!string.IsNullOrEmpty(version))
                                        {
                                            var parts = version.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                                            if (parts.Length >= 1)
                                            {
                                                instrumentMajorVersion = int.Parse(parts[0]);
                                            }
                                            if (parts.Length >= 2)
                                            {
                                                instrumentMinorVersion = int.Parse(parts[1]);
                                            }
                                            if (parts.Length >= 3)
                                            {
                                                instrumentBuildVersion = int.Parse(parts[2]);
                                            }
                                        }
                                    }
                                }
                                break;

                            // The serial number is mandatory; row 20 must come first because its
                            // description and version are used here.
                            case 21:

                                if (arrText.Length < 4 || string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    // no instrumetn serialnumber found.
                                    return session; 
                                }
                                var serialNumber = arrText[3].Trim();

                                var model = string.Empty;

                                // The instrument name is the description's first two words plus
                                // the serial, e.g. 'Foo Bar SN1'; with fewer than two words it
                                // becomes the instrument type name plus the serial.
                                if (!string.IsNullOrEmpty(instrumentTimeAsStr))
                                {
                                    
                                    var parts  = instrumentTimeAsStr.Split( new []{' '}, StringSplitOptions.RemoveEmptyEntries);
                                    if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
                                    {
                                        model = string.Format("{0} {1} {2}", parts[0], parts[1], serialNumber);
                                    }
                                }
                                session.Instrument = CreateMultiskanInstrument(serialNumber, instrumentMajorVersion, instrumentMinorVersion, instrumentBuildVersion, (short) ProductId.MultiskanGoHid);
                                if (!string.IsNullOrEmpty(model))
                                {
                                    session.Instrument.Name = model;
                                }
                                else
                                {
                                    session.Instrument.Name = string.Format("{0} {1}", session.Instrument.InstrumentType.Name, serialNumber);
                                }

                                break;

                            case 22:
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    var startTime = FormatGoDate(arrText[3], goDateFormat);
                                    session.ExecutionLogs.Add(new ExecutionLog
                                        {
                                            Id = Guid.NewGuid(),
                                            Message =ApplicationServices.Resources.ApplicationServices.SessionStartLogMessage,
                                            EntryTime = startTime,
                                            MessageType = (int)SessionAuditTrailMessage.SESSION_STARTED
                                        });
                                    session.ExecutionStart = startTime;
                                }

                                break;

                            case 23:
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    var stopTime = FormatGoDate(arrText[3], goDateFormat);
                                    session.ExecutionLogs.Add(new ExecutionLog
                                    {
                                        Id = Guid.NewGuid(),
                                        Message =
                                            ApplicationServices.Resources.ApplicationServices.SessionEndLogMessage,
                                            EntryTime = stopTime,
                                            MessageType = (int) SessionAuditTrailMessage.SESSION_END
                                    });
                                    session.ExecutionEnd = stopTime;
                                };
                                break;

                            // Temperature ("<" means below a certain temperature)                            
                            case 24:


                                // Temperature entries are stamped one millisecond after the start
                                // (row 24) or end (row 25), so they sort right after those
                                // entries; if that time was never set, Value throws and the parse
                                // returns null. Decimal commas become points.
                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    session.ExecutionLogs.Add(new ExecutionLog
                                    {
                                        Id = Guid.NewGuid(),
                                        Message = arrText[3].Replace(',', '.'),
                                            EntryTime = session.ExecutionStart.Value.AddMilliseconds(1),
                                            MessageType = (int) SessionAuditTrailMessage.TEMPERATURE_READ
                                    });
                                }
                                break;

                                 //Safe temperature ("<" means below a certain temperature)
                            case 25:

                                if (arrText.Length >= 4 && !string.IsNullOrWhiteSpace(arrText[3]))
                                {
                                    session.ExecutionLogs.Add(new ExecutionLog
                                    {
                                        Id = Guid.NewGuid(),
                                        Message = arrText[3].Replace(',', '.'),
                                            EntryTime = session.ExecutionEnd.Value.AddMilliseconds(1),
                                            MessageType = (int) SessionAuditTrailMessage.TEMPERATURE_READ
                                    });
                                }

                                break;
                        }
                    }
                } while (rowCounter < 26);

                // Spectrum files have one block: two lines skipped, a header of well labels, then
                // one line per wavelength with one value per well.
                if (measurementType == MultiskanMeasurementType.Spectrum)
                {
                    sLine = reader.ReadLine();

                    if (sLine == null)
                    {
                        return session; // End of file, so exit the spectrum parsing loop.
                    }

                    sLine = reader.ReadLine();

                    if (sLine == null)
                    {
                        return session; // End of file, so exit the spectrum parsing loop.
                    }

                    sLine = reader.ReadLine();

                    if (sLine == null)
                    {
                        return session; // End of file, so exit the spectrum parsing loop.
                    }
                    arrText = sLine.Trim().Split('\t');
                    var headerArray = new Tuple<int, int>[arrText.Length - 1];
                    for (int i = 1; i < arrText.Length; i++)
                    {
                        // Each label after the first field is a row letter and a 1-based column,
                        // e.g. 'C12' gives column 11 and row 2, stored as (column, row).
                        var column = int.Parse(arrText[i].Substring(1)) - 1;
                        var row = arrText[i].ToCharArray()[0] - 'A';
                        headerArray[i - 1] = new Tuple<int,int>(column,row);
                    }

                    do
                    {
                        sLine = reader.ReadLine();

                        // IsNullOrWhiteSpace also covers the null returned at end of file, so a
                        // blank line or the end stops the spectrum data.
                        if (string.IsNullOrWhiteSpace(sLine))
                        {
                            return session; // End of file, so exit the spectrum parsing loop.
                        }

                        if (sLine.IndexOf(GoChecksum) != -1)
                        {
                            return session; //Checksum found ! Instrument reading complete. 
                        }

                        arrText = sLine.Trim().Split('\t');
                        // The first field is the line's wavelength, used as ExcitationWavelength
                        // for every result on that line.
                        var measureValue = Int32.Parse(arrText[0]);

                        for (int i = 1; i < arrText.Length; i++)
                        {
                            double value = double.NaN;
                            var sat = false;

                            // A cell containing '#' anywhere gets GoOverRangeValue with Saturation
                            // true; other cells are parsed in invariant culture after a decimal
                            // comma becomes a point, e.g. '0,1234' gives 0.1234.
                            if (arrText[i].Trim().IndexOf(GoMeasurementOverRangeIndicator) != -1)
                            {
                                value = GoOverRangeValue;
                                sat = true;
                            }
                            else
                            {
                                value = Convert.ToDouble(arrText[i].Trim().Replace(',', '.'),
                                    CultureInfo.InvariantCulture);
                            }

                            // Values are tied to wells through the header entry at the same
                            // position, shifted by one for the leading wavelength field.
                            WellCoordinate wellToFindCoordinate = new WellCoordinate(headerArray[i - 1].Item1,headerArray[i - 1].Item2);
                            Well wellToFind = session.PlateLayout.Plates[0].GetWell(wellToFindCoordinate);

                            var muGoResult = new Result
                            {
                                Id = Guid.NewGuid(),
                                ResultIndex = resultIndex,
                                Iteration = 0,
                                ProtocolStep = step as ProtocolStep,
                                WellPointX = 0,
                                WellPointY = 0,
                                Well = wellToFind,
                                EmissionWavelength = 0,
                                ExcitationWavelength = measureValue,
                                MeasurementValue = value,
                                Saturation = sat
                            };

                            session.Results.Add(muGoResult);
                            // ResultIndex runs from 0 across all results of the session, in file
                            // order.
                            resultIndex++;
                        }
                    } while (sLine != null);
                }
                else
                {
                    // Other types have one block per wavelength: a line whose second field holds
                    // the wavelength, one skipped line, a header of 1-based column numbers, then
                    // one line per plate row, ended by a blank line.
                    do
                    {
                        // parse the results - first read the measurement wavelength
                        sLine = reader.ReadLine();

                        if (sLine == null)
                        {
                            return session; // End of file, so exit the parsing loop.
                        }

                        if (string.IsNullOrWhiteSpace(sLine))
                        {
                            return session; // invalid file
                        }

                        if (sLine.IndexOf(GoChecksum) != -1)
                        {
                            return session; //Checksum found ! Instrument reading complete. 
                        }

                        // All non-digits are stripped from the second field, e.g. '450 nm' gives
                        // 450; a line with a single field throws and the parse returns null.
                        var measureValue = int.Parse(Regex.Replace(sLine.Trim().Split('\t')[1].Trim(), "[^0-9]", string.Empty));

                        // Next line is the column header with each column number for wells.
                        sLine = reader.ReadLine();

                        if (sLine == null)
                        {
                            return session;
                        }

                        // The next line is the column header with each column number for wells.
                        sLine = reader.ReadLine();

                        if (string.IsNullOrWhiteSpace(sLine))
                        {
                            return session;
                        }
                        // Trimming drops a leading tab, so header index 0 lines up with the first
                        // value of each data row (field 1); e.g. header '1 2 3' gives columns 0,
                        // 1, 2.
                        arrText = sLine.Trim().Split('\t');
                        var headerArray = new int[arrText.Length];
                        for (int i = 0; i < arrText.Length; i++)
                        {
                            headerArray[i] = (int.Parse(arrText[i].Trim()) - 1);
                        }

                        do
                        {
                            // Read a row of results and add each well result to the plate
                            sLine = reader.ReadLine();
                            if (sLine == null)
                            {
                                return session; // End of file, so exit the spectrum parsing loop.
                            }
                            // End of file, so exit the parsing loop.
                            if (string.IsNullOrWhiteSpace(sLine))
                            {
                                // No more measurements, break out of this loop
                                break;
                            }

                            if (sLine.IndexOf(GoChecksum) != -1)
                            {
                                //Checksum found ! Instrument reading complete. 
                                return session;
                            }

                            arrText = sLine.Trim().Split('\t');
                            // The row is the first character of the first field, counted from A,
                            // e.g. 'B' gives row 1.
                            var row = arrText[0].ToCharArray()[0] - 'A';

                            for (int i = 1; i < arrText.Length; i++)
                            {
                                double value = double.NaN;
                                var sat = false;

                                if (arrText[i].Trim().IndexOf(GoMeasurementOverRangeIndicator) != -1)
                                {
                                    value = GoOverRangeValue;
                                    sat = true;
                                }
                                else
                                {
                                    value = (Convert.ToDouble(arrText[i].Trim().Replace(',', '.'),
                                        CultureInfo.InvariantCulture));
                                }

                                WellCoordinate wellToFindCoordinate = new WellCoordinate(headerArray[i - 1],row);
                                Well wellToFind = session.PlateLayout.Plates[0].GetWell(wellToFindCoordinate);

                                var muGoResult = new Result
                                {
                                    Id = Guid.NewGuid(),
                                    ResultIndex = resultIndex,
                                    Iteration = 0,
                                    ProtocolStep = step as ProtocolStep,
                                    WellPointX = 0,
                                    WellPointY = 0,
                                    Well = wellToFind,
                                    EmissionWavelength = 0,
                                    ExcitationWavelength = measureValue,
                                    MeasurementValue = value,
                                    Saturation = sat
                                };

                                session.Results.Add(muGoResult);
                                resultIndex++;
                            }
                        } while (sLine != null);
                    } while (sLine != null);
                }

                return session;
            }
            catch (Exception ex)
            {
                // Any failure in either phase drops the partial session; MultiskanGOSessionImport
                // then returns an empty list.
                _log.Write(LogLevel.Error, "Error while parsing Multiskan GO import file", ex);
                return null;
            }
        }

        #region Private multiskan quake sky methods

        /// <summary>
        /// Imports the one session stored in a Sky SQLite export; a missing user becomes the
        /// current user, with no DDE check here. The returned list holds the parsed session as its
        /// single element.
        /// </summary>
        private IEnumerable<Session> MultiskanSkySessionImport(User user, string importFilePath, IEnumerable<ImportItem> importItems, ImportFileType importType, string message = null)
        {
            if (user == null)
            {
                user = Authorization.GetCurrentUser();
            }

            var session = GetMuSkySession(user, importType, importFilePath);
            return new List<Session>{session};
        }

        /// <summary>
        /// Maps the import type to the product id used for the session service and instrument; any
        /// type besides the two Sky variants throws ArgumentOutOfRangeException. Connection and
        /// session service are disposed when parsing ends.
        /// </summary>
        private Session GetMuSkySession(User user, ImportFileType importType, string importFilePath)
        {
            Session session;
            short pid;
            if (importType == ImportFileType.SkyIpExport)
            {
                pid = (short) ProductId.MultiskanSkyHid;
            }
            else if (importType == ImportFileType.SkyUsbExport)
            {
                pid = (short)ProductId.MultiskanSkyUsb;
            }
            else
            {
                throw new ArgumentOutOfRangeException("importType");
            }
            
            using (var sessionService = _serviceCreator.GetSessionService(pid))
            {
                using (var connection = new SQLiteConnection(string.Format(MSkyDBConnection.ConnectionString, importFilePath)))
                {
                    connection.Open();
                    session = ParseMuSkySession(user, pid, sessionService, connection);
                }
            }

            return session;
        }

        /// <summary>
        /// Builds a read-only session from three tables read in order: run logs (log entries, start
        /// and end times, plate count), measurement parameters (name, plate layout, instrument,
        /// protocol steps) and measurements (results). The order matters, since the cuvette layout
        /// needs the plate count and results need the layout and steps. Nothing is caught here, so
        /// a malformed value throws to the caller.
        /// </summary>
        private Session ParseMuSkySession(User user, short pid, SessionServiceForReporting sessionService, SQLiteConnection connection)
        {
            var na96Plate = new Guid("3ACBA95D-98CF-4BBD-BD07-911533130D00");
            var na384Plate = new Guid("2AF2FC4F-B0AA-4527-84D9-99E6D046AB88");
            var na96DropPlate = new Guid("A9BD0683-3432-48F4-B4C4-F35AFCAF0D20");
            var cuvettePTemp = new Guid("45009312-181E-48CB-AA64-EF6270918990");
            

            var now = DateTime.UtcNow;

            var session = new Session
            {
                Id = Guid.NewGuid(),
                User = user,
                Results = new List<Result>(),
                ExecutionLogs = new List<ExecutionLog> { new ExecutionLog { Id = Guid.NewGuid(), Message = ApplicationServices.Resources.ApplicationServices.InstrumentSessionImportLogMessage  , EntryTime = now, MessageType = (int)SessionAuditTrailMessage.SESSION_IMPORTED } },
                Protocol = new Protocol { Id = Guid.NewGuid() },
            };

            session.State = SessionState.ReadOnly;

            var runLogTable = new DataTable();
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(RunLogs.Sql, connection);
            adapter.Fill(runLogTable);

            uint plateCount = 0;

            foreach (DataRow dr in runLogTable.Rows)
            {
                // Time stamps are parsed with DateTime.Parse in the current culture.
                var time = DateTime.Parse(dr[RunLogs.TimeStamp].ToString());

                // Event types are compared as text; values other than 0 to 7 are ignored.
                switch (dr[RunLogs.EventType].ToString())
                {
                    // Error
                    case "0":
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = ApplicationServices.Resources.ApplicationServices.RunLogMsgInstrumentError,
                            EntryTime = time,
                            MessageType = (int)SessionAuditTrailMessage.INSTRUMENT_ERROR
                        });
                        break;

                    // Warning
                    case "1":
                        // Warnings use the same INSTRUMENT_ERROR message type as errors, differing
                        // only in text.
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = ApplicationServices.Resources.ApplicationServices.RunLogMsgInstrumentWarning,
                            EntryTime = time,
                            MessageType = (int)SessionAuditTrailMessage.INSTRUMENT_ERROR
                        });
                        break;

                    // Temperature log. In Skanit land we use three format.
                    // When we read temp
                    // When we save temp
                    // When we check temp
                    // Multiskan sky only adds to when temp log is read. <time> Temperature:T52.0/52.0/52.0
                    case "2":
                    // Types 2 and 3 store the raw event value as the message, one millisecond
                    // after the event time.
                    case "3":
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = dr[RunLogs.EventValue].ToString(),
                            EntryTime = time.AddMilliseconds(1),
                            MessageType = (int)SessionAuditTrailMessage.TEMPERATURE_READ
                        });
                        break;

                    // Plate Count
                    case "4":
                        // Keeps the largest plate count seen, so repeated or lower counts have no
                        // effect; e.g. counts 1, 3, 2 leave 3.
                        UInt32 plateCountTemp = uint.Parse(dr[RunLogs.EventValue].ToString());
                        if (plateCountTemp <= plateCount)
                        {
                            break;
                        }
                        plateCount = plateCountTemp;
                        break;

                    // Canceled by user
                    case "5":
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = ApplicationServices.Resources.ApplicationServices.RunLogMsgSesionAborted,
                            EntryTime = time,
                            MessageType = (int)SessionAuditTrailMessage.SESSION_ABORTED
                        });
                        break;

                    // Session Start
                    case "6":
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = ApplicationServices.Resources.ApplicationServices.SessionStartLogMessage,
                            EntryTime = time,
                            MessageType = (int)SessionAuditTrailMessage.SESSION_STARTED
                        });
                        session.ExecutionStart = time;
                        break;
                    // Session Stop    
                    case "7":
                        session.ExecutionLogs.Add(new ExecutionLog
                        {
                            Id = Guid.NewGuid(),
                            Message = ApplicationServices.Resources.ApplicationServices.SessionEndLogMessage,
                            EntryTime = time,
                            MessageType = (int)SessionAuditTrailMessage.SESSION_END
                        });
                        session.ExecutionEnd = time;
                        break;
                }
            }

            var measurementTable = new DataTable();
            adapter = new SQLiteDataAdapter(MeasurementParameters.Sql, connection);
            adapter.Fill(measurementTable);
            // Only the first parameters row is read, as in GetImportItemsFromSkyImportData.
            var measurementParameters = measurementTable.Rows[0][MeasurementParameters.Parameters].ToString();

            var wavelengths = new List<int>();
            // -1 means no WaveLengthStep element; only a positive step is added to a spectrum
            // step.
            var wavelengthStep = -1;
            string measurementTypeStr = null;
            var protocols = new List<Step>();
            TimeSpan? totalTime = null;
            TimeSpan? kineticInterval = null;
            TimeSpan? shakeDuration = null;
            var cuvetteMeasurement = false;
            var shake = false;
            ulong resultIndex = 0;
            if (!string.IsNullOrWhiteSpace(measurementParameters))
            {

                using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(measurementParameters)))
                {
                    var doc = new System.Xml.XmlDocument();
                    // The XML is loaded from UTF-16 bytes; only direct children of the first
                    // MeasurementParametersModel element are read.
                    doc.Load(stream);
                    var model = doc.GetElementsByTagName("MeasurementParametersModel");
                    if (model.Count > 0)
                    {

                        foreach (XmlNode child in model[0].ChildNodes)
                        {
                            switch (child.Name)
                            {
                                case "RunName":
                                    session.Name = child.InnerText;
                                    break;

                                case "PlateTemplate":

                                    PlateTemplate plateTemplate = null;

                                    // A Cuvette template makes one plate per counted plate,
                                    // numbered from 1, each holding one well at (0, 0) and the
                                    // cuvette template; a plate count of 0 gives no plates.
                                    if (child.InnerText == "Cuvette")
                                    {
                                        cuvetteMeasurement = true;
                                        // Need to parse cuvette file because if more measurements are set then PlateCount.
                                        var ldPlateLayout = new PlateLayout
                                        {
                                            Id = Guid.NewGuid()
                                        };
                                        for (var i = 0; i < plateCount; i++)
                                        {
                                            ldPlateLayout.Plates.Add(new Plate
                                            {
                                                Id = Guid.NewGuid(),
                                                PlateNumber = i + 1,
                                                Name = String.Format(ApplicationServices.Resources.ApplicationServices.DefaultCuvetteName, (i + 1).ToString()), // Skanit want to read "Plate count | Measurement index" For now only "Measurement index"
                                                Wells = new List<Well>()
                                            });
                                        }

                                        session.PlateLayout = ldPlateLayout;

                                        var sampleGroup = new SampleGroup
                                        {
                                            Id = Guid.NewGuid(),
                                            Name = "SG1"
                                        };

                                        session.PlateLayout.SampleGroups.Add(sampleGroup);

                                        plateTemplate = _settingsService.GetPlateTemplate(cuvettePTemp);

                                        ldPlateLayout.DefaultPlateTemplate = plateTemplate;

                                        for (int i = 0; i < ldPlateLayout.Plates.Count; i++)
                                        {
                                            ldPlateLayout.Plates[i].PlateTemplate = plateTemplate;
                                            // From test page assigned all plates the same plate.
                                            ldPlateLayout.Plates[i].Wells.Add(new Well
                                            {
                                                Id = Guid.NewGuid(),
                                                WellLocationX = 0,
                                                WellLocationY = 0
                                            });
                                        }
                                    }
                                    else
                                    {
                                        var ldPlateLayout = new PlateLayout
                                        {
                                            Id = Guid.NewGuid(),
                                            Plates = new List<Plate>
                                {
                                    new Plate
                                    {
                                        Id = Guid.NewGuid(),
                                        PlateNumber = 0,
                                        Name = ApplicationServices.Resources.ApplicationServices.MuGoImportDefaultPlate,
                                        Wells = new List<Well>()
                                    }
                                }
                                        };

                                        session.PlateLayout = ldPlateLayout;
                                        var sampleGroup = new SampleGroup
                                        {
                                            Id = Guid.NewGuid(),
                                            Name = "SG1"
                                        };

                                        session.PlateLayout.SampleGroups.Add(sampleGroup);

                                        // Template text picks the template id; e.g. Plate96 and
                                        // Plate384 select the same 96- and 384-well templates used
                                        // by the GO parser.
                                        switch (child.InnerText)
                                        {
                                            case "Plate96":
                                                plateTemplate = _settingsService.GetPlateTemplate(na96Plate);
                                                break;

                                            case "Plate384":
                                                plateTemplate = _settingsService.GetPlateTemplate(na384Plate);
                                                break;

                                            case "μDrop":
                                                plateTemplate = _settingsService.GetPlateTemplate(na96DropPlate);
                                                break;
                                        }

                                        ldPlateLayout.DefaultPlateTemplate = plateTemplate;
                                        ldPlateLayout.Plates[0].PlateTemplate = plateTemplate;

                                        // For μDrop, wells are made only at x 1 and 2 on every row
                                        // plus the one position x 10, y 6; e.g. a template of 12
                                        // columns by 8 rows gives 17 wells.
                                        if (child.InnerText == "μDrop")
                                        {
                                            foreach (var j in Enumerable.Range(0, plateTemplate.WellCountY))
                                            {
                                                foreach (var i in Enumerable.Range(0, plateTemplate.WellCountX))
                                                {
                                                    if (i == 1 || i == 2)
                                                    {
                                                        // Column B and C
                                                        ldPlateLayout.Plates[0].Wells.Add(new Well
                                                        {
                                                            Id = Guid.NewGuid(),
                                                            WellLocationX = (UInt16)i,
                                                            WellLocationY = (UInt16)j
                                                        });
                                                    }
                                                    else if (j == 6 && i == 10)
                                                    {
                                                        // column K row 6
                                                        ldPlateLayout.Plates[0].Wells.Add(new Well
                                                        {
                                                            Id = Guid.NewGuid(),
                                                            WellLocationX = (UInt16) i,
                                                            WellLocationY = (UInt16) j
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Other templates get one well per position, filled
                                            // row by row.
                                            foreach (var j in Enumerable.Range(0, plateTemplate.WellCountY))
                                            {
                                                foreach (var i in Enumerable.Range(0, plateTemplate.WellCountX))
                                                {
                                                    ldPlateLayout.Plates[0].Wells.Add(new Well
                                                    {
                                                        Id = Guid.NewGuid(),
                                                        WellLocationX = (UInt16)i,
                                                        WellLocationY = (UInt16)j
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    break;

                                case "MeasurementType":
                                    measurementTypeStr = child.InnerText;
                                    break;

                                // Wavelengths keep document order; their positions later tie each
                                // result to its measurement step.
                                case "WaveLengths":
                                    foreach (XmlNode wavelengthNode in child.ChildNodes)
                                    {
                                        wavelengths.Add(int.Parse(wavelengthNode.InnerText));
                                    }

                                    break;

                                // The instrument is created only when both a serial number and a
                                // firmware version are present; Version.Parse needs at least
                                // major.minor, and a version such as '1.2' gives Build -1.
                                case "SessionInfo":
                                    string sn = null;
                                    Version version = null;
                                    foreach (XmlNode info in child.ChildNodes)
                                    {
                                        switch (info.Name)
                                        {
                                            case "SerialNumber":
                                                sn = info.InnerText;
                                                break;

                                            case "FirmwareVersion":
                                                version = Version.Parse(info.InnerText);
                                                break;
                                        }
                                    }

                                    if (version == null || string.IsNullOrWhiteSpace(sn))
                                    {
                                        break;
                                    }
                                    session.Instrument = CreateMultiskanInstrument(sn, version.Major, version.Minor, version.Build, pid);
                                    session.Instrument.Name = string.Format("{0} {1}", session.Instrument.InstrumentType.Name, sn);
                                    break;

                                case "TotalTime":
                                    // Durations are xs:duration text, e.g. PT30S gives 30 seconds.
                                    totalTime = XmlConvert.ToTimeSpan(child.InnerText);
                                    break;

                                case "KineticInterval":
                                    kineticInterval = XmlConvert.ToTimeSpan(child.InnerText);
                                    break;

                                case "WaveLengthStep":
                                    wavelengthStep = int.Parse(child.InnerText);
                                    break;

                                case "Shake":
                                    shake = bool.Parse(child.InnerText);
                                    break;

                                case "ShakeDuration":
                                    shakeDuration = XmlConvert.ToTimeSpan(child.InnerText);
                                    break;
                            }
                        }
                    }
                }

                
                
                // Steps are built only when a measurement type and at least one wavelength are
                // present; a type other than the three constants adds no steps.
                if(!string.IsNullOrWhiteSpace(measurementTypeStr) && wavelengths.Count() > 0)
                {
                    Step shakeStep = null;
                    Step loopStep;

                    switch (measurementTypeStr)
                    {
                        // One Fast single-wavelength step per wavelength, e.g. 450 and 620 give
                        // two steps. With Shake true a shake step is added first, and each
                        // measurement step is added after the one before it, the first after the
                        // shake step or null.
                        case MuSkyEndpoint:
                            for (int i = 0; i < wavelengths.Count(); i++)
                            {
                                protocols.Add(sessionService.CreateMeasurementStep(MultiskanMeasurementType.Single));
                                sessionService.AddWavelength(protocols[i], wavelengths[i]);
                                sessionService.SetMeasurementMode(protocols[i], MultiskanMeasurementMode.Fast);
                            }

                            // Shake First then measure
                            if (shake)
                            {
                                shakeStep = sessionService.CreateShakeStep(shakeDuration);
                                session.Protocol.AddStep(shakeStep);
                            }

                            if (protocols.Count() > 0)
                            {
                                session.Protocol.AddStep(protocols[0],null,shakeStep);
                            }

                            for (int i = 1; i < protocols.Count(); i++)
                            {
                                session.Protocol.AddStep(protocols[i], null, protocols[i - 1]);
                            }

                            break;
                        // A single Fast measurement step on the first wavelength, parented to a
                        // loop step built from Shake, TotalTime and KineticInterval; the loop step
                        // is added before its child.
                        case MuSkyKenetic:
                            protocols.Add(sessionService.CreateMeasurementStep(MultiskanMeasurementType.Single));
                            if (wavelengths.Count() > 0)
                            {
                                sessionService.AddWavelength(protocols[0], wavelengths[0]);
                            }

                            //Loop will always run the inner stepts before result steps where the results are saved.
                            loopStep =
                                sessionService.CreateLoopStep(shake, totalTime,
                                    kineticInterval);
                            sessionService.SetMeasurementMode(protocols[0], MultiskanMeasurementMode.Fast);
                            protocols[0].Parent = loopStep;
                            session.Protocol.AddStep(loopStep);
                            session.Protocol.AddStep(protocols[0],loopStep,null);
                            
                            break;
                        // wavelengths[0] becomes the start and wavelengths[1], if present, the end
                        // of one Fast spectrum step.
                        case MuSkySpectra:
                            protocols.Add(sessionService.CreateMeasurementStep(MultiskanMeasurementType.Spectrum));
                            if (wavelengths.Count > 0)
                            {
                                sessionService.AddStartWavelength(protocols[0],wavelengths[0]);
                            }
                            if (wavelengths.Count > 1)
                            {
                                sessionService.AddEndWavelength(protocols[0],wavelengths[1]);
                            }
                            if (wavelengthStep > 0)
                            {
                                sessionService.AddStep(protocols[0],wavelengthStep);
                            }
                            sessionService.SetMeasurementMode(protocols[0], MultiskanMeasurementMode.Fast);
                            session.Protocol.AddStep(protocols[0]);
                            break;
                    }

                }
            }
            var measurementData = new DataTable();
            adapter = new SQLiteDataAdapter(Measurement.Sql, connection);
            adapter.Fill(measurementData);



            // Each measurement row yields zero or more results with consecutive ResultIndex
            // values; values are parsed in invariant culture after decimal commas become points,
            // and any IsSaturated text other than 0 marks saturation.
            foreach (DataRow row in measurementData.Rows)
            {
                double value = Convert.ToDouble(row[Measurement.MeasurementValue].ToString().Trim().Replace(',', '.'),
                        CultureInfo.InvariantCulture);
                var iteration = Convert.ToInt32(row[Measurement.Iteration].ToString());
                var sat = row[Measurement.IsSaturated].ToString() != "0";

                // Multiskan Sky cuvette results.
                if (cuvetteMeasurement)
                {
                    // Cloning for each plate/column
                    for (var i = 0; i < plateCount; i++)
                    {
                        // The row's X coordinate selects the plate: x 2 goes to plate index 2
                        // (plate number 3); an X at or past the plate count produces no result.
                        if (i == Convert.ToInt32(row[Measurement.WellCoordinateX]))
                        {
                            WellCoordinate wellToFindCoordinate = new WellCoordinate(0, 0);
                            Well wellToFind = session.PlateLayout.Plates[i].GetWell(wellToFindCoordinate);

                            var excitation = Convert.ToInt32(row[Measurement.Wavelength].ToString());
                            var rmTime = Convert.ToInt32(row[Measurement.MeasurementTime].ToString());

                            // Outside Spectrum, a result is made for each listed wavelength equal
                            // to the row's, linked to the step at that position; e.g. wavelengths
                            // 450 and 620 with a row at 620 link to the second step, and an
                            // unlisted wavelength gives none.
                            if (measurementTypeStr != MuSkySpectra)
                            {
                                for (int j = 0; j < wavelengths.Count(); j++)
                                {
                                    if (excitation == wavelengths[j])
                                    {
                                        var cuvetResult = new Result
                                        {
                                            Id = Guid.NewGuid(),
                                            ResultIndex = resultIndex,
                                            Iteration = iteration,
                                            ProtocolStep = protocols[j] as ProtocolStep,
                                            WellPointX = 0,
                                            WellPointY = 0,
                                            Well = wellToFind,
                                            EmissionWavelength = 0,
                                            ExcitationWavelength = excitation,
                                            MeasurementValue = value,
                                            Saturation = sat,
                                            RelativeMeasurementTime = rmTime
                                        };

                                        session.Results.Add(cuvetResult);
                                        resultIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Spectrum rows all link to the single spectrum step, whatever
                                // their wavelength.
                                var cuvetResult = new Result
                                {
                                    Id = Guid.NewGuid(),
                                    ResultIndex = resultIndex,
                                    Iteration = iteration,
                                    ProtocolStep = protocols[0] as ProtocolStep,
                                    WellPointX = 0,
                                    WellPointY = 0,
                                    Well = wellToFind,
                                    EmissionWavelength = 0,
                                    ExcitationWavelength = excitation,
                                    MeasurementValue = value,
                                    Saturation = sat,
                                    RelativeMeasurementTime = rmTime
                                };

                                session.Results.Add(cuvetResult);
                                resultIndex++;
                            }
                        }
                    }
                }
                else
                {
                    // Non-cuvette results go to plate 0 at the row's (X, Y) position; cuvette
                    // results ignore Y.
                    var wellCoordinateX = Convert.ToInt32(row[Measurement.WellCoordinateX].ToString());
                    var wellCoordinateY = Convert.ToInt32(row[Measurement.WellCoordinateY].ToString());

                    WellCoordinate wellToFindCoordinate = new WellCoordinate(wellCoordinateX, wellCoordinateY);
                    Well wellToFind = session.PlateLayout.Plates[0].GetWell(wellToFindCoordinate);
                    var excitation = Convert.ToInt32(row[Measurement.Wavelength].ToString());
                    var rmTime = Convert.ToInt32(row[Measurement.MeasurementTime].ToString());

                    if (measurementTypeStr != MuSkySpectra)
                    {

                        for (int j = 0; j < wavelengths.Count(); j++)
                        {
                            if (excitation == wavelengths[j])
                            {
                                var muSkyResult = new Result
                                {
                                    Id = Guid.NewGuid(),
                                    ResultIndex = resultIndex,
                                    Iteration = iteration,
                                    ProtocolStep = protocols[j] as ProtocolStep,
                                    WellPointX = 0,
                                    WellPointY = 0,
                                    Well = wellToFind,
                                    EmissionWavelength = 0,
                                    ExcitationWavelength = excitation,
                                    MeasurementValue = value,
                                    Saturation = sat,
                                    RelativeMeasurementTime = rmTime
                                };

                                session.Results.Add(muSkyResult);
                                resultIndex++;
                            }
                        }
                    }
                    else
                    {
                        var muSkyResult = new Result
                        {
                            Id = Guid.NewGuid(),
                            ResultIndex = resultIndex,
                            Iteration = iteration,
                            ProtocolStep = protocols[0] as ProtocolStep,
                            WellPointX = 0,
                            WellPointY = 0,
                            Well = wellToFind,
                            EmissionWavelength = 0,
                            ExcitationWavelength = excitation,
                            MeasurementValue = value,
                            Saturation = sat,
                            RelativeMeasurementTime = rmTime
                        };

                        session.Results.Add(muSkyResult);
                        resultIndex++;
                    }

                }

            }

            return session;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Recursively deletes a temporary directory; a failure is written to the console and does
        /// not stop the import.
        /// </summary>
        private void DeteteTempDir(string path)
        {
            try
            {
                System.IO.Directory.Delete(path, true);
            }
            catch (Exception)
            {
                Console.WriteLine(@"Cannot delete temporary export path: {0}", path);
            }
        }

        /// <summary>
        /// Parses a GO date with the GoFormats entry at dateFormat, switching to a 12-hour pattern
        /// when the text has AM or PM, e.g. entry 1 becomes dd/MM/yyyy hh:mm:ss tt. The parsed time
        /// has unspecified kind, so ToUniversalTime treats it as local time. Text that does not
        /// match gives the current UTC time instead of failing.
        /// </summary>
        private DateTime FormatGoDate(string godate, int dateFormat)
        {
            DateTime result;
            string format = GoFormats[dateFormat];
            if (this.Is12Clock(godate))
            {
                // A 12-hour time has its hour as "hh", then AM or PM.
                format = format.Replace("HH", "hh") + " tt";
            }

            if (DateTime.TryParseExact(godate, format, CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result))
            {
                return result.ToUniversalTime();
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// True when the text contains AM or PM in any letter case; null or blank text gives false.
        /// </summary>
        private bool Is12Clock(string timeStr)
        {
            return !string.IsNullOrWhiteSpace(timeStr) && ((timeStr.ToUpper().Contains("AM")) ||
                (timeStr.ToUpper().Contains("PM")));
        }

        /// <summary>
        /// Hashes each extracted file whose name starts with x using RIPEMD-160 in ordinal name
        /// order, passes the 20-byte digests to CommonHelpers.Combine, and returns the RIPEMD-160
        /// digest of the result; e.g. three files give three digests hashed into one 20-byte value.
        /// The file filter, order and algorithm must match those used when the stored hash was
        /// made.
        /// </summary>
        private byte[] GetHeaderHash(string path)
        {
            var hashCodeList = new List<byte[]>();
            RIPEMD160 ripemd160 = RIPEMD160.Create();
            DirectoryInfo di = new DirectoryInfo(path);

            // In name order (ordinal), as the content reader reads the files.
            foreach (var file in di.GetFiles("x*").OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                var headerStream = file.Open(FileMode.Open);
                headerStream.Position = 0;
                var hashCode = ripemd160.ComputeHash(headerStream);
                hashCodeList.Add(hashCode);
                headerStream.Close();
            }

            var retVal = CommonHelpers.Combine(hashCodeList);
            return ripemd160.ComputeHash(retVal);
        }

        /// <summary>
        /// Same digest as GetHeaderHash, returned as Base64: 20 bytes give 28 characters ending in
        /// one '='.
        /// </summary>
        private string GetHeaderHashBase64(string path)
        {
            var hashCodeList = new List<byte[]>();

            RIPEMD160 ripemd160 = RIPEMD160.Create();
            DirectoryInfo di = new DirectoryInfo(path);

            // In name order (ordinal), as the content reader reads the files.
            foreach (var file in di.GetFiles("x*").OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                var headerStream = file.Open(FileMode.Open);
                headerStream.Position = 0;
                var hashCode = ripemd160.ComputeHash(headerStream);
                hashCodeList.Add(hashCode);
                headerStream.Close();
            }

            var retVal = CommonHelpers.Combine(hashCodeList);
            return Convert.ToBase64String(ripemd160.ComputeHash(retVal));
        }

        private bool IsBase64(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return false;

            // A cheap length test before decoding: without spaces the length must be a multiple of
            // four, so a 28-character digest passes and a 10-character UTF-16 digest string fails.
            if (base64String.Replace(" ", "").Length % 4 != 0)
                return false;

            try
            {
                // Any decoding exception means the text is not Base64.
                Convert.FromBase64String(base64String);
                return true;
            }
            catch (Exception)
            {
            }
            return false;

        }

        #endregion

        #endregion

        #region Wrapper Classes

        /// <summary>
        /// Owns a product container and forwards step-building calls to the IReportingService it
        /// exports, turning the measurement enums into int. Dispose releases the container and then
        /// the ISessionService resolved from it.
        /// </summary>
        public class SessionServiceForReporting : IDisposable
        {
            #region Private Members

            private readonly ISessionService _service;
            private readonly IReportingService _reportingService;
        
            private readonly IContainer _container; 

            #endregion

            #region Constructor

            public SessionServiceForReporting(IContainer container)
            {
                _container = container;
                _service = _container.GetExportedValue<ISessionService>();

                _reportingService = _container.GetExportedValue<IReportingService>();
                
            }

            #endregion

            public Step CreateShakeStep(TimeSpan? duration)
            {
                return _reportingService.CreateShakeStep(duration);
            }

            public Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval)
            {
                return _reportingService.CreateLoopStep(shake, duration, interval);
            }

            public Step CreateMeasurementStep(MultiskanMeasurementType measurementType)
            {
                return _reportingService.CreateMeasurementStep((int)measurementType);
            }

            public void SetMeasurementMode(Step step, MultiskanMeasurementMode measurementMode)
            {
                _reportingService.SetMeasurementMode(step, (int)measurementMode);
            }

            public void AddWavelength(Step step, Int32 wavelength)
            {
                _reportingService.AddWavelength(step, wavelength);
            }

            public void AddStartWavelength(Step step, Int32 wavelength)
            {
                _reportingService.AddStartWavelength(step, wavelength);
            }

            public void AddEndWavelength(Step step, Int32 wavelength)
            {
                _reportingService.AddEndWavelength(step, wavelength);
            }

            public void AddStep(Step step, Int32 wavelengthStep)
            {
                _reportingService.AddStep(step, wavelengthStep);
            }

            #region IDisposable Members
            public void Dispose()
            {
                _container.Dispose();
                _service.Dispose();
            }

            #endregion
        }

        /// <summary>
        /// Gives the reporting service per-product step factories and a product support check.
        /// </summary>
        public interface IServiceCreatorForReporting
        {
            SessionServiceForReporting GetSessionService(Int16 productId);
            bool IsProductIdSupported(Int16 productId);
        }

        public class ServiceCreator : IServiceCreatorForReporting
        {
            private readonly IContainerCreator _containerCreator;

            public ServiceCreator(IContainerCreator containerCreator)
            {
                _containerCreator = containerCreator;
            }

            /// <summary>
            /// Rebuilds the list of supported ids on each call from the container creator's
            /// product-id strings, skipping strings shorter than two characters, then checks
            /// membership.
            /// </summary>
            public bool IsProductIdSupported(Int16 productId)
            {
                var allPidList = new List<Int16>();

                foreach (string s in _containerCreator.SupportedProductIds.Where(x => x.Length > 1))
                {
                    allPidList.Add(InstrumentIdentification.GetProductId(s));
                }
                return allPidList.Contains(productId);
            }

            /// <summary>
            /// Throws NotSupportedException when no container exists for the product; the returned
            /// wrapper owns the container and must be disposed.
            /// </summary>
            public SessionServiceForReporting GetSessionService(Int16 productId)
            {
                var container = _containerCreator.Create(InstrumentIdentification.GetProduct(productId, ""));
                
                if (container == null)
                {
                    throw new NotSupportedException(string.Format("Session for ProductId: {0} not supported",productId));
                }

                return new SessionServiceForReporting(container);
            }
        }      
        #endregion
    }
}
