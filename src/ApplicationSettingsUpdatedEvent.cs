/*
 * Carries updated application settings and their sender through the event publisher as an
 * IEventPublisherEvent.
 */
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    public class ApplicationSettingsUpdatedEvent : IEventPublisherEvent
    {
        public object Sender { get; set; }

        public ApplicationSettings ApplicationSettings { get; set; }
    }
}
