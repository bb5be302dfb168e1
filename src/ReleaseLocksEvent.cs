using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Release locks event.
    /// </summary>
    public class ReleaseLocksEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public Object Sender { get; set; }

        /// <summary>
        /// User.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Computer name.
        /// </summary>
        public string ComputerName { get; set; }
    }
}
