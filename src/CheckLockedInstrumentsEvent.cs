using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Check locked instruments event.
    /// </summary>
    public class CheckLockedInstrumentsEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public Object Sender { get; set; }
    }
}
