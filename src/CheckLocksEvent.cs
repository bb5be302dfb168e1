using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Check locks event.
    /// </summary>
    public class CheckLocksEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public Object Sender { get; set; }
    }
}
