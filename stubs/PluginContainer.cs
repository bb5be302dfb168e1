// Stand-in for the instrument plug-ins' service containers and their creator: a container gives
// the services of one product's plug-in (the platform's session service and the plug-in's
// reporting service).
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.ApplicationServices;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// Creates the container of a product's plug-in, for the products of the instrument types file.
    /// </summary>
    public class PluginContainerCreator : IContainerCreator
    {
        private readonly ILog _log;
        private readonly IEventPublisher _eventPublisher;
        private readonly IAuthorization _authorization;

        public PluginContainerCreator(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
        {
            _log = log;
            _eventPublisher = eventPublisher;
            _authorization = authorization;
        }

        public IEnumerable<string> SupportedProductIds
        {
            get { return InstrumentIdentification.InstrumentTypes.Select(InstrumentIdentification.GetProduct).ToList(); }
        }

        /// <summary>
        /// The container of the product's plug-in; null for an unknown product.
        /// </summary>
        public IContainer Create(string product)
        {
            return SupportedProductIds.Contains(product) ? new PluginContainer(_log, _eventPublisher, _authorization) : null;
        }
    }

    /// <summary>
    /// The services of a plug-in; disposing the container disposes the services it gave.
    /// </summary>
    public class PluginContainer : IContainer
    {
        private readonly ILog _log;
        private readonly IEventPublisher _eventPublisher;
        private readonly IAuthorization _authorization;
        private readonly List<IDisposable> _given = new List<IDisposable>();

        public PluginContainer(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
        {
            _log = log;
            _eventPublisher = eventPublisher;
            _authorization = authorization;
        }

        /// <summary>
        /// A new session service or reporting service; null for any other type.
        /// </summary>
        public T GetExportedValue<T>()
        {
            IApplicationService service = null;
            if (typeof(T) == typeof(ISessionService))
            {
                service = new SessionService(_log, _eventPublisher, _authorization);
            }
            else if (typeof(T) == typeof(IReportingService))
            {
                service = new PluginReportingService(_log, _eventPublisher, _authorization);
            }

            if (service != null)
            {
                _given.Add(service);
            }

            return (T)service;
        }

        public void Dispose()
        {
            _given.ForEach(s => s.Dispose());
            _given.Clear();
        }
    }
}
