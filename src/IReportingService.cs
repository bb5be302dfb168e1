using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Imports export files; the plug-ins create the steps of the imported sessions.
    /// </summary>
    public interface IReportingService : IApplicationService
    {
        Step CreateShakeStep(TimeSpan? duration);

        Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval);

        Step CreateMeasurementStep(int measurementType);

        void SetMeasurementMode(Step step, int mode);

        void AddWavelength(Step step, int wavelength);

        void AddStartWavelength(Step step, int wavelength);

        void AddEndWavelength(Step step, int wavelength);

        void AddStep(Step step, int wavelengthStep);
    }
}
