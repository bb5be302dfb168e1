/*
 * Holds a format string whose one placeholder, {0}, receives the data source.
 */
using System;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    public class MSkyDBConnection
    {
        public const String ConnectionString = "Data Source={0};Version=3;";
    }
}
