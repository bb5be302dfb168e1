using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.SharedComponents;
using Activity = Brimerel.MIP.Platform.Domain.Activity;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Base class for services
    /// </summary>
    public abstract class BaseService : IApplicationService
    {
        /// <summary>
        /// Objects disposed together with the service.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        /// <summary>
        /// Guards against running cleanup twice from Dispose and the finalizer.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Constructs a new BaseService object.
        /// </summary>
        /// <param name="log">log to use</param>
        /// <param name="eventPublisher">event publisher to use</param>
        /// <param name="authorization">authorization service to use</param>
        public BaseService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
        {
            Log = log;
            Authorization = authorization;
            EventPublisher = eventPublisher;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="BaseService" /> class.
        /// </summary>
        ~BaseService()
        {
            // Called from the finalizer with false, so managed disposables are not touched on the
            // finalizer thread.
            Dispose(false);
        }

        /// <summary>
        /// Log interface to use.
        /// </summary>
        protected ILog Log { get; private set; }

        /// <summary>
        /// Authorization service to use.
        /// </summary>
        protected IAuthorization Authorization { get; private set; }

        /// <summary>
        /// Event publisher to use.
        /// </summary>
        protected IEventPublisher EventPublisher { get; private set; }

        /// <summary>
        /// Disposables.
        /// </summary>
        protected List<IDisposable> Disposables
        {
            get { return _disposables; }
        }

        /// <summary>
        /// Disposed.
        /// </summary>
        protected bool Disposed
        {
            get { return _disposed; }
            set { _disposed = value; }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize is not called, so the finalizer still runs later and returns
            // early on the disposed flag.
            Dispose(true);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">if true disposing any objects disposable</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Each registered disposable is disposed in insertion order; an exception from one
                // stops the rest and leaves the flag unset.
                Disposables.ForEach((d) =>
                {
                    d.Dispose();
                });
                Disposables.Clear();
            }

            _disposed = true;
        }

        /// <summary>
        /// Checks if user has rights for at least one of the given activities
        /// Generate log and throws exceptions if the user has not enough rights
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="activities">Activities</param>
        protected void RequireRightsFor(User user, params Activity[] activities)
        {
            // Resolved before the check so the exception message names the service method that
            // asked for rights.
            var name = CallingMethod();

            // Unlike the other checks, this goes through the static MIPAuthorization rather than
            // the injected Authorization.
            if (!MIPAuthorization.RequireRightsFor(user, activities))
            {
                throw new SecurityException(String.Format("User ({0}) has no rights for {1}", user.Name, name));
            }
        }

        /// <summary>
        /// Checks if current user has rights for at least one of the given activities
        /// Geneates log and throws exceptions if the user has not enough rights
        /// </summary>
        /// <param name="activities">Activities</param>
        protected void RightsAny(params Activity[] activities)
        {
            var name = CallingMethod();
            // The current user is fetched only to name them in the exception message.
            var user = Authorization.GetCurrentUser();

            if (!Authorization.HasRightsForAny(activities))
            {
                throw new SecurityException(String.Format("User ({0}) has no rights for {1}", user.Name, name));
            }
        }

        /// <summary>
        /// Checks if user has rights for all of the given activities
        /// Geneates log and throws exceptions if the user has not enough rights
        /// </summary>
        /// <param name="activities">Activities</param>
        /// <param name="user">user</param>
        protected void RightsAll(User user, params Activity[] activities)
        {
            var name = CallingMethod();

            if (!Authorization.HasRightsForAll(user, activities))
            {
                throw new SecurityException(String.Format("User ({0}) has no rights for {1}", user.Name, name));
            }
        }

        /// <summary>
        /// Checks if current user has rights for all of the given activities
        /// Geneates log and throws exceptions if the user has not enough rights
        /// </summary>
        /// <param name="activities">Activities</param>
        protected void RightsAll(params Activity[] activities)
        {
            var name = CallingMethod();
            var user = Authorization.GetCurrentUser();

            if (!Authorization.HasRightsForAll(activities))
            {
                throw new SecurityException(String.Format("User ({0}) has no rights for {1}", user.Name, name));
            }
        }

        /// <summary>
        /// Get calling method for rights check
        /// </summary>
        /// <returns>Method name which calls rights methods</returns>
        private string CallingMethod()
        {
            var st = new StackTrace();
            // Frame 0 is this method, frame 1 the Rights helper and frame 2 its caller, so this
            // must be called directly from a rights helper; inlining can shift the frames.
            var sf = st.GetFrame(2);
            var mt = sf.GetMethod();

            return mt.Name;
        }
    }
}
