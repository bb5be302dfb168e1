using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Session updated event
    /// </summary>
    public class SessionUpdatedEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Session
        /// </summary>
        public Session Session { get; set; }

        /// <summary>
        /// State
        /// </summary>
        public SessionUpdateState State { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        public UpdatedData Data { get; set; }
    }
}
