using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Brimerel.MIP.Platform.Common
{
    public static class CommonHelpers
    {
        /// <summary>
        /// File version of the platform.
        /// </summary>
        public static FileVersionInfo GetAssemblyFileVersion()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The file's content in a memory stream.
        /// </summary>
        public static Stream GetMemStream(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The byte arrays one after another.
        /// </summary>
        public static byte[] Combine(List<byte[]> arrays)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A copy of the stream from its start.
        /// </summary>
        public static Stream Copy(this Stream stream, bool keepPosition)
        {
            throw new NotImplementedException();
        }
    }
}
