using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// A log that keeps what is written.
    /// </summary>
    public class ListLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        public void Write(LogLevel level, string message, Exception exception = null)
        {
            lock (Lines)
            {
                Lines.Add(level + ": " + message + (exception == null ? string.Empty : " " + exception.Message));
            }
        }
    }
}
