using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Imports export files; the plug-ins create the steps of the imported sessions.
    /// </summary>
    public interface IReportingService : IApplicationService
    {
        /// <summary>
        /// A step that shakes the plate for the duration.
        /// </summary>
        Step CreateShakeStep(TimeSpan? duration);

        /// <summary>
        /// A loop step of the duration and interval, shaking when shake is set.
        /// </summary>
        Step CreateLoopStep(bool? shake, TimeSpan? duration, TimeSpan? interval);

        /// <summary>
        /// A measurement step of the measurement type.
        /// </summary>
        Step CreateMeasurementStep(int measurementType);

        /// <summary>
        /// Sets the measurement mode of the step.
        /// </summary>
        void SetMeasurementMode(Step step, int mode);

        /// <summary>
        /// Adds a wavelength to the measurement step.
        /// </summary>
        void AddWavelength(Step step, int wavelength);

        /// <summary>
        /// Sets the first wavelength of the step's spectrum.
        /// </summary>
        void AddStartWavelength(Step step, int wavelength);

        /// <summary>
        /// Sets the last wavelength of the step's spectrum.
        /// </summary>
        void AddEndWavelength(Step step, int wavelength);

        /// <summary>
        /// Sets the wavelength step of the step's spectrum.
        /// </summary>
        void AddStep(Step step, int wavelengthStep);
    }
}
