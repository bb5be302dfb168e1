using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// Helpers for files, streams and the platform's file version.
    /// </summary>
    public static class CommonHelpers
    {
        /// <summary>
        /// File version of the platform assembly.
        /// </summary>
        public static FileVersionInfo GetAssemblyFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(typeof(CommonHelpers).Assembly.Location);
        }

        /// <summary>
        /// The file's content in a memory stream, at its start.
        /// </summary>
        public static Stream GetMemStream(string path)
        {
            return new MemoryStream(File.ReadAllBytes(path));
        }

        /// <summary>
        /// The byte arrays one after another.
        /// </summary>
        public static byte[] Combine(List<byte[]> arrays)
        {
            return arrays.SelectMany(a => a).ToArray();
        }

        /// <summary>
        /// A copy of the stream from its start; the stream keeps its position. The copy stands at
        /// the stream's position when keepPosition is set, else at its start.
        /// </summary>
        public static Stream Copy(this Stream stream, bool keepPosition)
        {
            var position = stream.Position;
            var copy = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(copy);
            stream.Position = position;
            copy.Position = keepPosition ? position : 0;
            return copy;
        }
    }
}
