using System;
using System.IO;
using System.IO.Compression;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Reads the native export. The current form is a zip archive holding the header h0 and the
    /// content files x0, x1...; the legacy form is one GZip stream of a 4-byte header length, the
    /// header and the content.
    /// </summary>
    public static class CompressionMethods
    {
        private const string HeaderEntry = "h0";

        /// <summary>
        /// True when the file is an archive with a header, i.e. the current form.
        /// </summary>
        public static bool NotLegacy(string path)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(path))
                {
                    return archive.GetEntry(HeaderEntry) != null;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// A reader on the header h0 of the archive.
        /// </summary>
        public static StreamReader GetHeaderStream(string path)
        {
            var header = new MemoryStream();
            using (var archive = ZipFile.OpenRead(path))
            {
                using (var entry = archive.GetEntry(HeaderEntry).Open())
                {
                    entry.CopyTo(header);
                }
            }

            header.Position = 0;
            return new StreamReader(header);
        }

        /// <summary>
        /// Extracts the archive into a new temporary folder and returns the folder's path.
        /// </summary>
        public static string ExtractFiles(string path)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(path, folder);
            return folder;
        }

        /// <summary>
        /// The decompressed content of a GZip stream, seekable and at its start.
        /// </summary>
        public static Stream DecompressStream(Stream stream)
        {
            var content = new MemoryStream();
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
            {
                gzip.CopyTo(content);
            }

            content.Position = 0;
            return content;
        }
    }
}
