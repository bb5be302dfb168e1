namespace Brimerel.MIP.Platform.ApplicationServices
{
    public enum Status
    {
        Add = 0,

        Update = 1,

        Delete = 2,

        Opened = 3,
    }

    /// <summary>
    /// Temporary is 0, so an unset state reads as Temporary.
    /// </summary>
    public enum SessionUpdateState
    {
        Temporary = 0,

        Final = 1,
    }

    /// <summary>
    /// Measurement data which has been changed.
    /// The enumeration UpdatedData is meant to communicate 
    /// the type of data that has been updated.
    /// </summary>
    public enum UpdatedData
    {
        /// <summary>
        /// There is a sample whose all information has been updated.
        /// </summary>
        AllData,

        /// <summary>
        /// There is a sample whose only the name information has been updated.
        /// </summary>
        Name
    }

    public enum MultiskanMeasurementType
    {
        /// <summary>
        /// NotDefined is -1, so default(MultiskanMeasurementType) is Single, not NotDefined; an
        /// unset field reads as Single.
        /// </summary>
        NotDefined = -1,

        Single = 0,

        Multiple = 1,

        Spectrum = 2,
    }

    public enum MultiskanMeasurementMode
    {
        /// <summary>
        /// NotDefined is -1, so default(MultiskanMeasurementMode) is Fast, not NotDefined.
        /// </summary>
        NotDefined = -1,

        Fast = 0,

        Precision = 1,
    }
}
