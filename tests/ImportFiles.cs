using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Security;
using Brimerel.MIP.Stubs;

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// Writes the export files that the imports read: GO text exports, Sky SQLite exports and
    /// native exports in the current and the legacy form.
    /// </summary>
    public static class ImportFiles
    {
        public const string GoPlaRow = "RUN1.PLA\t\t3";

        public static string NewPath(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "mip-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>
        /// A GO export of a 96-well plate: an endpoint at 450 and 620 nm over all wells (well B3 at
        /// 620 nm over range), run from 02:15 to 02:20 PM, or a spectrum of 400-410 nm by 5 nm over
        /// wells A1, B1 and A2, run from 10:00 to 10:05.
        /// </summary>
        public static string Go(bool spectrum, string plaRow = GoPlaRow)
        {
            var rows = new List<string>
            {
                "Photometer export", "20261213", plaRow, Row("User", "analyst"), Row("Computer", "LAB-PC"),
                Row("Run name", "*Enzyme run*"), Row("Plate", "96 wells"), Row("Comment", "# REM #"),
                Row("Measurement type", spectrum ? "2" : "0"), Row("Mode", "1"),
                Row("Wavelength 1", spectrum ? "400" : "450"), Row("Wavelength 2", spectrum ? "410" : "620"),
                Row("Wavelength 3", spectrum ? "5" : string.Empty), "", "", "", "", "", "",
                Row("Instrument", "Plate Reader 1.0.40"), Row("Serial number", "1510-0042"),
                Row("Start", spectrum ? "2026-12-13 10:00:00" : "2026-12-13 02:15:00 PM"), Row("End", spectrum ? "2026-12-13 10:05:00" : "2026-12-13 02:20:00 PM"),
                Row("Temperature", "25,1"), Row("Safe temperature", "< 30"), ""
            };
            if (spectrum)
            {
                rows.AddRange(new[] { "Spectrum", "Raw data", "nm\tA1\tB1\tA2" });
                rows.AddRange(new[] { 400, 405, 410 }.Select(nm => nm + "\t0.1\t0.2\t0.3"));
            }
            else
            {
                foreach (var nm in new[] { 450, 620 })
                {
                    rows.AddRange(new[] { "Wavelength:\t" + nm + " nm", "Raw data", "\t" + string.Join("\t", Enumerable.Range(1, 12)) });
                    rows.AddRange("ABCDEFGH".Select((r, y) => r + "\t" + string.Join("\t", Enumerable.Range(0, 12)
                        .Select(x => nm == 620 && r == 'B' && x == 2 ? "#" : (0.1 * y + 0.01 * x).ToString("0.000", CultureInfo.InvariantCulture)))));
                    rows.Add(string.Empty);
                }
            }

            rows.Add("Checksum\t1234");
            return string.Join("\r\n", rows);
        }

        private static string Row(string label, string value)
        {
            return "\t" + label + "\t\t\t" + value;
        }

        /// <summary>
        /// The measurement parameters XML of a Sky export.
        /// </summary>
        public static string SkyParameters(string template, string type, int[] wavelengths, string more)
        {
            return "<MeasurementParametersModel><RunName>Sky run</RunName><PlateTemplate>" + template + "</PlateTemplate><MeasurementType>" + type
                + "</MeasurementType><WaveLengths>" + string.Concat(wavelengths.Select(w => "<int>" + w + "</int>"))
                + "</WaveLengths><SessionInfo><SerialNumber>SKY-77</SerialNumber><FirmwareVersion>1.2.3</FirmwareVersion></SessionInfo>"
                + more + "</MeasurementParametersModel>";
        }

        /// <summary>
        /// A Sky export; a run-log row is (type, value, time), a measurement row is (time,
        /// saturated, iteration, value, wavelength, x, y).
        /// </summary>
        public static void Sky(string path, string parameters, IEnumerable<object[]> runLog, IEnumerable<object[]> measurements)
        {
            using (var connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", path)))
            {
                connection.Open();
                Execute(connection, "create table MeasurementParameters (Id integer primary key, Parameters text)");
                Execute(connection, "create table RunLog (Id integer primary key, EventType integer, EventValue text, TimeStamp text)");
                Execute(connection, "create table Measurement (Id integer primary key, MeasurementTime integer, IsSaturated integer, Iteration integer, "
                    + "MeasurementValue real, Unit text, Wavelength integer, WellCoordinateX integer, WellCoordinateY integer)");
                Execute(connection, "insert into MeasurementParameters (Parameters) values (@p0)", parameters);
                foreach (var row in runLog)
                {
                    Execute(connection, "insert into RunLog (EventType, EventValue, TimeStamp) values (@p0, @p1, @p2)", row);
                }

                foreach (var row in measurements)
                {
                    Execute(connection, "insert into Measurement (MeasurementTime, IsSaturated, Iteration, MeasurementValue, Unit, Wavelength, WellCoordinateX, WellCoordinateY) "
                        + "values (@p0, @p1, @p2, @p3, 'Abs', @p4, @p5, @p6)", row);
                }
            }
        }

        private static void Execute(SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A native export in the current form: header h0 with the items and the content hash,
        /// a content file x0, x1… per session (x0 with the audit trails, signatures and users);
        /// tamper changes x0 after it was hashed; a signer signs the content files in name order.
        /// </summary>
        public static void NativeCurrent(string path, ExportContent content, int versionMajor = 1, bool tamper = false, User signer = null)
        {
            var files = content.Sessions.Select((s, i) => Xml(i > 0 ? new ExportContent { Sessions = { s } }
                : new ExportContent { Sessions = { s }, AuditTrailSessions = content.AuditTrailSessions, SessionSignatures = content.SessionSignatures, Users = content.Users })).ToList();
            using (var ripemd = RIPEMD160.Create())
            {
                var header = new ExportFileInfoNew
                {
                    FileVersionMajor = versionMajor,
                    ImportItems = content.Sessions.Select(s => new ImportItem { Id = s.Id, Name = s.Name, ProductId = s.ProductId }).ToList(),
                    HashString = Convert.ToBase64String(ripemd.ComputeHash(files.SelectMany(f => ripemd.ComputeHash(f)).ToArray())),
                    Signatures = Signatures(files.SelectMany(f => f).ToArray(), signer)
                };
                using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    Entry(archive, "h0", Xml(header));
                    for (var i = 0; i < files.Count; i++)
                    {
                        Entry(archive, "x" + i, tamper && i == 0 ? files[i].Concat(new[] { (byte)' ' }).ToArray() : files[i]);
                    }
                }
            }
        }

        /// <summary>
        /// A native export in the legacy form: GZip of the header length, the header and the content;
        /// a signer signs the content.
        /// </summary>
        public static void NativeLegacy(string path, ExportContent content, int versionMajor = 1, User signer = null)
        {
            var xml = Xml(content);
            var header = Xml(new ExportFileInfo { FileVersionMajor = versionMajor, Signatures = Signatures(xml, signer) });
            using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Optimal))
            {
                gzip.Write(BitConverter.GetBytes(header.Length));
                gzip.Write(header);
                gzip.Write(xml);
            }
        }

        private static List<ExportSignature> Signatures(byte[] content, User signer)
        {
            if (signer == null)
            {
                return null;
            }

            var dump = new DataDump { CompressedXml = content };
            CryptoProvider.AddSignatures(dump, signer);
            return new List<ExportSignature> { new ExportSignature { PublicKey = signer.PublicKey, Signature = dump.Signature } };
        }

        private static void Entry(ZipArchive archive, string name, byte[] bytes)
        {
            using (var stream = archive.CreateEntry(name).Open())
            {
                stream.Write(bytes);
            }
        }

        private static byte[] Xml<T>(T value)
        {
            var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }

            return stream.ToArray();
        }
    }
}
