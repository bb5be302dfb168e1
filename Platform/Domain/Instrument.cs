using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Product ids of the instrument types.
    /// </summary>
    public enum ProductId : short
    {
        MultiskanGoHid = 101,
        MultiskanSkyHid = 201,
        MultiskanSkyUsb = 202
    }

    /// <summary>
    /// A type of instrument, as listed in InstrumentTypes.json.
    /// </summary>
    public class InstrumentType : Entity
    {
        public string Name { get; set; }

        public string Identifier { get; set; }

        public short ProductId { get; set; }
    }

    /// <summary>
    /// Kind of an instrument module.
    /// </summary>
    public enum InstrumentModuleType
    {
        Filters,
        WellPlateType,
        MeasurementTechnology,
        Incubator
    }

    /// <summary>
    /// Measurement technologies of a module.
    /// </summary>
    [Flags]
    public enum MeasurementTechnologyTypes
    {
        None = 0,
        FilterBased = 1
    }

    /// <summary>
    /// Measurement methods of a module.
    /// </summary>
    [Flags]
    public enum MeasurementMethods
    {
        None = 0,
        Absorbance = 1
    }

    /// <summary>
    /// A module of an instrument and what it measures with.
    /// </summary>
    public class InstrumentModule : Entity
    {
        public InstrumentModuleType InstrumentModuleType { get; set; }

        public MeasurementTechnologyTypes MeasurementTechnologyTypes { get; set; }

        public MeasurementMethods MeasurementMethods { get; set; }
    }

    /// <summary>
    /// Power-save mode of an instrument.
    /// </summary>
    public enum PowerSaveMode
    {
        None
    }

    /// <summary>
    /// Power-save settings of an instrument.
    /// </summary>
    public class PowerSave
    {
        public PowerSaveMode Mode { get; set; }

        public int UiDelay { get; set; }
    }

    /// <summary>
    /// Further settings of an instrument.
    /// </summary>
    public class ExtraInstrumentSettings
    {
        public PowerSave PowerSave { get; set; }

        public bool PowerSaveSet { get; set; }
    }

    /// <summary>
    /// A stored instrument.
    /// </summary>
    public class Instrument : Entity
    {
        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public InstrumentType InstrumentType { get; set; }

        public bool IsSnapshot { get; set; }

        public bool IsSimulator { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int Build { get; set; }

        public int IncubatorSetTemperature { get; set; }

        public List<InstrumentModule> InstrumentModules { get; set; } = new List<InstrumentModule>();

        public ExtraInstrumentSettings ExtraSettings { get; set; }

        public void UpdateExtraSettings(ExtraInstrumentSettings settings)
        {
            ExtraSettings = settings;
        }
    }

    /// <summary>
    /// State of a detected instrument.
    /// </summary>
    public enum InstrumentState
    {
        Initializing,
        Initialized,
        InitializationFailed,
        Available,
        Connected,
        Busy,
        Locked,
        ConnectionLost,
        UserInCharge,
        UserInChargeGlpMode,
        UnknownInstrument,
        WakenUp,
        CommunicationProblem,
        IncompatibleFirmwareVersion,
        HandshakeFailed
    }

    /// <summary>
    /// A detected instrument as the instrument service lists it.
    /// </summary>
    public class InstrumentInfo
    {
        public string SerialNumber { get; set; }

        public InstrumentType InstType { get; set; }

        public string CommProtocol { get; set; }

        public InstrumentState State { get; set; }

        public bool Ignored { get; set; }

        public double IncubatorTemperature { get; set; }

        public double CuvetteTemperature { get; set; }

        public double OxygenLevel { get; set; }

        public double CarbonDioxideLevel { get; set; }

        /// <summary>
        /// A copy of the info; deep also copies the instrument type.
        /// </summary>
        public InstrumentInfo Copy(bool deep)
        {
            var copy = (InstrumentInfo)MemberwiseClone();
            if (deep && InstType != null)
            {
                copy.InstType = new InstrumentType { Id = InstType.Id, Name = InstType.Name, Identifier = InstType.Identifier, ProductId = InstType.ProductId };
            }

            return copy;
        }
    }
}
