using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Instrument updated event.
    /// </summary>
    public class InstrumentUpdatedEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Instrument.
        /// </summary>
        public Instrument Instrument { get; set; }
    }
}
