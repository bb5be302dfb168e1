using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Marker of the events that go through the <see cref="IEventPublisher"/>.
    /// </summary>
    public interface IEventPublisherEvent
    {
    }

    /// <summary>
    /// Publishes events to every subscriber of the event type.
    /// </summary>
    public interface IEventPublisher
    {
        IObservable<T> GetEvent<T>();

        void Publish<T>(T sampleEvent);
    }

    /// <summary>
    /// The platform's in-process event publisher: one subject per event type.
    /// </summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly ConcurrentDictionary<Type, object> _subjects = new ConcurrentDictionary<Type, object>();

        public IObservable<T> GetEvent<T>()
        {
            return ((ISubject<T>)_subjects.GetOrAdd(typeof(T), t => new Subject<T>())).AsObservable();
        }

        public void Publish<T>(T sampleEvent)
        {
            object subject;
            if (_subjects.TryGetValue(typeof(T), out subject))
            {
                ((ISubject<T>)subject).OnNext(sampleEvent);
            }
        }
    }

    public enum LogLevel
    {
        Debug,
        Error
    }

    /// <summary>
    /// Application log.
    /// </summary>
    public interface ILog
    {
        void Write(LogLevel level, string message, Exception exception = null);
    }

    /// <summary>
    /// Activities that need rights. CreateSession is the default activity.
    /// </summary>
    public enum Activity
    {
        CreateSession = 0,
        ChangeSettings,
        ChangeUserRights
    }

    public enum ApplicationVersion
    {
        Professional,
        DDE
    }

    /// <summary>
    /// Authorization of the signed-in user.
    /// </summary>
    public interface IAuthorization
    {
        ApplicationVersion ApplicationVersion { get; }

        User GetCurrentUser();

        bool HasRightsForAny(params Activity[] activities);

        bool HasRightsForAll(params Activity[] activities);

        bool HasRightsForAll(User user, params Activity[] activities);
    }

    /// <summary>
    /// Information about the running application.
    /// </summary>
    public class ApplicationInformation
    {
        public string PlatformVersion { get; set; }

        public NameValueCollection AppSettings { get; set; } = new NameValueCollection();
    }

    /// <summary>
    /// An application service.
    /// </summary>
    public interface IApplicationService : IDisposable
    {
    }

    // Declared for the signatures of base methods that plug-ins override.
    public interface IProtocolRules { }
    public interface IResultRules { }
    public interface IStepManager { }
    public interface IResultManager { }
    public interface ILayoutManager { }
    public interface IDomainStepCreator { }
    public interface IUserActionPackage { }
    public interface IDomainTypeCatalog { }
    public class RetValSessionBoolString { }
}
