// Stand-in for the instrument plug-in's reporting service: it creates the measurement, shake and
// loop steps that the platform's reporting service leaves to plug-ins when it imports sessions.
using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// The plug-in's reporting service; its steps keep what they are given.
    /// </summary>
    public class PluginReportingService : ReportingService
    {
        public PluginReportingService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(null, null, null, null, null, null, null, log, eventPublisher, authorization)
        {
        }

        public override Step CreateShakeStep(TimeSpan? duration)
        {
            return new ShakeStep { Id = Guid.NewGuid(), Duration = duration };
        }

        public override Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval)
        {
            return new LoopStep { Id = Guid.NewGuid(), Shake = shake, Duration = duration, Interval = interval };
        }

        public override Step CreateMeasurementStep(int measurementType)
        {
            return new MeasurementStep { Id = Guid.NewGuid(), MeasurementType = measurementType };
        }

        public override void SetMeasurementMode(Step step, int mode)
        {
            ((MeasurementStep)step).MeasurementMode = mode;
        }

        public override void AddWavelength(Step step, int wavelength)
        {
            ((MeasurementStep)step).Wavelengths.Add(wavelength);
        }

        public override void AddStartWavelength(Step step, int wavelength)
        {
            ((MeasurementStep)step).StartWavelength = wavelength;
        }

        public override void AddEndWavelength(Step step, int wavelength)
        {
            ((MeasurementStep)step).EndWavelength = wavelength;
        }

        public override void AddStep(Step step, int wavelengthStep)
        {
            ((MeasurementStep)step).WavelengthStep = wavelengthStep;
        }
    }

    /// <summary>
    /// A measurement: its type and mode, and its wavelengths or its wavelength range.
    /// </summary>
    public class MeasurementStep : ProtocolStep
    {
        public int MeasurementType { get; set; }

        public int? MeasurementMode { get; set; }

        public List<int> Wavelengths { get; set; } = new List<int>();

        public int? StartWavelength { get; set; }

        public int? EndWavelength { get; set; }

        public int? WavelengthStep { get; set; }
    }

    /// <summary>
    /// Shaking of the plate.
    /// </summary>
    public class ShakeStep : ProtocolStep
    {
        public TimeSpan? Duration { get; set; }
    }

    /// <summary>
    /// A loop over the steps under it.
    /// </summary>
    public class LoopStep : ProtocolStep
    {
        public bool? Shake { get; set; }

        public TimeSpan? Duration { get; set; }

        public TimeSpan? Interval { get; set; }
    }
}
