using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Instrument removed event.
    /// </summary>
    public class InstrumentRemovedEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Instrument id.
        /// </summary>
        public Guid InstrumentId { get; set; }
    }
}
