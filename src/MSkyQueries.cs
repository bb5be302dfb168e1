/*
 * Pairs each table's select-all query with ushort ordinals for reading the returned columns by
 * position; because the queries use select *, each ordinal depends on the table's column order.
 */
namespace Brimerel.MIP.Platform.ApplicationServices
{
    public class MeasurementParameters
    {
        public const string Sql = "select * from MeasurementParameters;";

        /// <summary>
        /// No constant names ordinal 0 in any of these maps.
        /// </summary>
        public const ushort Parameters = 1;
    }

    /// <summary>
    /// SQL Reader map
    /// </summary>
    public class RunLogs
    {
        public const string Sql = "select * from RunLog;";
        public const ushort EventType = 1;
        public const ushort EventValue = 2;
        public const ushort TimeStamp = 3;
    }

    /// <summary>
    /// SQL Reader map
    /// </summary>
    public class Measurement
    {
        public const string Sql = "select * from Measurement;";
        public const ushort MeasurementTime = 1;
        public const ushort IsSaturated = 2;
        public const ushort Iteration = 3;
        public const ushort MeasurementValue = 4;
        /// <summary>
        /// Ordinal 5 has no constant, so Wavelength follows MeasurementValue at 6.
        /// </summary>
        public const ushort Wavelength = 6;
        public const ushort WellCoordinateX = 7;
        public const ushort WellCoordinateY = 8;
    }
}
