using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// K factors updated event.
    /// </summary>
    public class KFactorsUpdatedEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public Object Sender { get; set; }

        /// <summary>
        /// Kfactor.
        /// </summary>
        public KFactor KFactor { get; set; }

    }
}
