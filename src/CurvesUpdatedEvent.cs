using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Curves updated event.
    /// </summary>
    public class CurvesUpdatedEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Curve.
        /// </summary>
        public Curve Curve { get; set; }
    }
}
