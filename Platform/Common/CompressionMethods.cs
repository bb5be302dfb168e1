using System;
using System.IO;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Reads the native export: an archive (header h0, content x0, x1...) or the legacy compressed stream.
    /// </summary>
    public static class CompressionMethods
    {
        public static bool NotLegacy(string path)
        {
            throw new NotImplementedException();
        }

        public static StreamReader GetHeaderStream(string path)
        {
            throw new NotImplementedException();
        }

        public static string ExtractFiles(string path)
        {
            throw new NotImplementedException();
        }

        public static Stream DecompressStream(Stream stream)
        {
            throw new NotImplementedException();
        }
    }
}
