using System;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Lock event.
    /// </summary>
    public class LockEvent : IEventPublisherEvent
    {
        /// <summary>
        /// Sender.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Lock id.
        /// </summary>
        public Guid LockId { get; set; }

        /// <summary>
        /// User sid.
        /// </summary>
        public string UserSid { get; set; }

        /// <summary>
        /// Lock check func.
        /// </summary>
        public Func<bool> LockCheckFunc { get; set; }

        /// <summary>
        /// Is locked.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Entity type.
        /// </summary>
        public string EntityType { get; set; }
    }
}
