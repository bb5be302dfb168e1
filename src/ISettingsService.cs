using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Settings, users and user groups of the platform.
    /// </summary>
    public interface ISettingsService : IApplicationService
    {
        /// <summary>
        /// The plate template with the given id.
        /// </summary>
        PlateTemplate GetPlateTemplate(Guid templateId);
    }
}
