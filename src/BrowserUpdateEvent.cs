using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Browser updated event.
    /// </summary>
    public class BrowserUpdateEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Current user.
        /// </summary>
        public User CurrentUser { get; set; }

        /// <summary>
        /// Update type.
        /// </summary>
        public Status UpdateType { get; set; }
    }
}
