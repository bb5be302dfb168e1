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

    /// <summary>
    /// Level of a log entry.
    /// </summary>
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

    /// <summary>
    /// Edition of the application.
    /// </summary>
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

    /// <summary>
    /// The plug-in's rules for the steps of a protocol.
    /// </summary>
    public interface IProtocolRules
    {
    }

    /// <summary>
    /// The plug-in's rules for the results of a session.
    /// </summary>
    public interface IResultRules
    {
    }

    /// <summary>
    /// Manages the steps of a protocol (implemented by the instrument plug-ins).
    /// </summary>
    public interface IStepManager
    {
    }

    /// <summary>
    /// Manages the results of a protocol (implemented by the instrument plug-ins).
    /// </summary>
    public interface IResultManager
    {
    }

    /// <summary>
    /// Manages plate layouts (implemented by the instrument plug-ins).
    /// </summary>
    public interface ILayoutManager
    {
    }

    /// <summary>
    /// Creates the steps of a protocol (implemented by the instrument plug-ins).
    /// </summary>
    public interface IDomainStepCreator
    {
    }

    /// <summary>
    /// The user's answer to an action that the instrument asks for.
    /// </summary>
    public interface IUserActionPackage
    {
    }

    /// <summary>
    /// The domain types that imported session content may hold.
    /// </summary>
    public interface IDomainTypeCatalog
    {
    }

    /// <summary>
    /// What saving a session returns.
    /// </summary>
    public class RetValSessionBoolString
    {
    }
}
