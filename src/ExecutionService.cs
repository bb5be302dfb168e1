using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Execution Service.
    /// </summary>
    public class ExecutionService : BaseService, IExecutionService
    {
        /// <summary>
        /// Execution engine.
        /// </summary>
        private IExecutionEngine _engine;
        /// <summary>
        /// Subject for responses.
        /// </summary>
        private Subject<IResponse> _responses;
        /// <summary>
        /// Subject for runlog responses.
        /// </summary>
        private Subject<ExecutionLog> _runlogs;

        /// <summary>
        /// Constructs a new ExecutionService object.
        /// </summary>
        /// <param name="engine">engine to use</param>
        /// <param name="log">log to use</param>
        /// <param name="eventPublisher">event publisher to use</param>
        /// <param name="authorization">authorization service to use</param>
        /// <param name="appInfo">applicaiton information service to use</param>
        public ExecutionService(IExecutionEngine engine,
                                ILog log,
                                IEventPublisher eventPublisher,
                                IAuthorization authorization,
                                ApplicationInformation appInfo)
            : base(log, eventPublisher, authorization)
        {
            AppInfo = appInfo;
            // Both subjects are registered as disposables so they complete with the service.
            _responses = new Subject<IResponse>();
            _runlogs = new Subject<ExecutionLog>();
            Disposables.Add(_responses);
            Disposables.Add(_runlogs);
            Aborting = false;
            // Engine handlers are attached here, but NewResponse and RunLogEvent only when a
            // session is prepared.
            SetEngine(engine);
            // Null marks that no session is running; IsEngineExecuting reads this.
            SessionInExecution = null;
        }

        /// <summary>
        /// New response.
        /// </summary>
        public event EventHandler<ResponseEventArgs> NewResponse;

        /// <summary>
        /// Execution has ended.
        /// </summary>
        public event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        /// <summary>
        /// Execution fatal error.
        /// </summary>
        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        /// <summary>
        /// Execution user action required.
        /// </summary>
        public event EventHandler<UserActionEventArgs> UserAction;

        /// <summary>
        /// Execution aborted.
        /// </summary>
        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        /// <summary>
        /// Communication error.
        /// </summary>
        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        /// <summary>
        /// Step started.
        /// </summary>
        public event EventHandler<StepStartedEventArgs> StepStarted;

        /// <summary>
        /// Step ended.
        /// </summary>
        public event EventHandler<StepEndedEventArgs> StepEnded;

        /// <summary>
        /// Step iteration changed/repeated.
        /// </summary>
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        /// <summary>
        /// Control instance quit event.
        /// </summary>
        public event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;

        /// <summary>
        /// All RunLogData Saved in Database Event.
        /// </summary>
        public event EventHandler AllDataSaved;

        /// <summary>
        /// Response subject.
        /// </summary>
        public IObservable<IResponse> Responses
        {
            get
            {
                return _responses;
            }
        }

        /// <summary>
        /// Runlogs subject.
        /// </summary>
        public IObservable<ExecutionLog> RunLogDatas
        {
            get
            {
                return _runlogs;
            }
        }

        /// <summary>
        /// Preexecution checker.
        /// </summary>
        public IPreExecutionChecker PreExecutionChecker { get; protected set; }

        /// <summary>
        /// Execution engine.
        /// </summary>
        protected IExecutionEngine Engine
        {
            get
            {
                return _engine;
            }
        }

        /// <summary>
        /// Application information.
        /// </summary>
        protected ApplicationInformation AppInfo { get; private set; }

        /// <summary>
        /// Sesssion under exceution.
        /// </summary>
        protected Session SessionInExecution { get; set; }

        /// <summary>
        /// Is aborting.
        /// </summary>
        protected Boolean Aborting { get; set; }

        /// <summary>
        /// Set engine.
        /// </summary>
        /// <param name="engine">engine to set</param>
        public void SetEngine(IExecutionEngine engine)
        {
            // Replacing the engine clears any pending abort state from the old one.
            Aborting = false;

            // Detaches every handler from the previous engine so its events no longer reach this
            // service.
            RemoveOldEngine();

            _engine = engine;

            // A null engine is allowed; methods that need one throw or return early afterwards.
            if (_engine == null)
            {
                return;
            }

            _engine.SessionExecuted += _engine_SessionExecuted;
            _engine.ExecutionError += _engine_ExecutionError;
            _engine.UserAction += _engine_UserAction;
            _engine.SessionAborted += _engine_SessionAborted;
            _engine.CommunicationError += _engine_CommunicationError;
            _engine.StepStarted += _engine_StepStarted;
            _engine.StepEnded += _engine_StepEnded;
            _engine.CurrentLoopIteration += _engine_CurrentLoopIteration;
            _engine.QuitFromInstrument += _engine_QuitFromInstrument;
            _engine.AbortFromInstrument += _engine_AbortFromInstrument;
        }

        /// <summary>
        /// Preexecution checks.
        /// </summary>
        /// <param name="session">session to check</param>
        /// <param name="rules">device rules</param>
        /// <param name="information">result of preexecution check execution</param>
        /// <returns>true if all checks are passed</returns>
        public bool RunPreExecutionChecks(Session session, IProtocolRules rules, out IList<PreExecutionInformation> information)
        {
            if (_engine == null)
            {
                throw new Exception("Engine not set for Execution Service");
            }

            // Lazy creation lets subclasses supply their own checker through
            // InitializePreExecutionChecker.
            if (PreExecutionChecker == null)
            {
                InitializePreExecutionChecker();
            }

            var ret = false;

            var checkPlate = Repository.Instance.StoredApplicationSettings.CheckPlateBeforeExecution;

            // Fetch runs only if PreCheck passes; both can add entries to the same information
            // list.
            if (PreExecutionChecker.PreCheck(_engine, session, rules, checkPlate, out information)
                && PreExecutionChecker.Fetch(_engine, session, rules, checkPlate, ref information))
            {
                var instrument = _engine.GetInstrument();

                // When the stored instrument changes, the session is rebound to the freshly loaded
                // instrument so checks see current data.
                if(Repository.Instance.UpdateInstrument(instrument, false))
                {
                    session.Instrument = Repository.Instance.GetInstrument(session.Instrument.SerialNumber, false);
                }

                PreExecutionChecker.Check(_engine, session, rules, checkPlate, ref information);

                // Any entry left in information counts as a failure, even if Check itself raised
                // none.
                ret = (information.Count == 0);

                if (!ret)
                {
                    // Undoes instrument state changed by Fetch when checks fail.
                    PreExecutionChecker.RestoreAfterFailedCheck(_engine, session, rules, checkPlate);
                }
            }

            return ret;
        }

        /// <summary>
        /// Execute session preparation for execution.
        /// </summary>
        /// <param name="session">session to execute</param>
        /// <returns>true if session can be executed</returns>
        public async Task<bool> ExecuteSessionPrepare(Session session, List<Guid> protocolStepsInOrder = null)
        {
            if (_engine == null)
            {
                throw new Exception("Engine not set for Execution Service");
            }

            // On connection failure listeners get ExecutionError and false is returned without
            // subscribing to responses.
            if (!_engine.InitializeConnection())
            {
                ExecutionError?.Invoke(this, new ExecutionErrorEventArgs { ErrorMessage = "Could not initialize connection" });
                return false;
            }

            // Polls every 100 ms until a previous run ends; there is no timeout, so a stuck engine
            // blocks preparation forever.
            while (_engine.Executing())
            {
                await Task.Delay(100);
            }

            // Response and run-log handlers are added on every prepare and removed on session end
            // or abort; preparing twice without either would add them twice.
            SubscribeToEngineResponses();

            session.Version = AppInfo.PlatformVersion;

            if (protocolStepsInOrder != null)
            {
                // Steps are reordered in place on the passed session before preparation uses it.
                session = UpdateSessionProtocolOrder(session, protocolStepsInOrder);
            }

            ExecutePreparationFunction(session);

            return true;
        }

        /// <summary>
        /// Execute session.
        /// </summary>
        /// <param name="session">Session to execute</param>
        /// <returns>true if session executionis is ok</returns>
        public virtual bool ExecuteSession(Session session)
        {
            Aborting = false;
            // Must be set before the engine starts so run-log data arriving during the run is not
            // dropped.
            SessionInExecution = session;

            ExecuteFunction(session);

            return true;
        }

        /// <summary>
        /// Handle user action.
        /// </summary>
        /// <param name="userActionPackage">user action</param>
        public void HandleUserAction(IUserActionPackage userActionPackage)
        {
            if (_engine != null)
            {
                _engine.HandleUserAction(userActionPackage);
            }
        }

        /// <summary>
        /// Abort.
        /// </summary>
        /// <param name="abortType">type of the abort session</param>
        public void Abort(AbortType abortType)
        {
            Aborting = true;

            // Unlike the other engine calls, this does not check for a null engine.
            _engine.Abort(abortType, null);
        }

        /// <summary>
        /// Not really used, if one can go to the execution window this will be always false after session is finished. The core assumes that.
        /// </summary>
        /// <returns></returns>
        public bool IsEngineExecuting()
        {
            return (SessionInExecution != null);
        }

        /// <summary>
        /// Current step id getter.
        /// </summary>
        /// <returns><c>Guid</c>CurrentStepId</returns>
        public Guid GetCurrentStepId()
        {
            return _engine.GetCurrentStepId();
        }

        /// <summary>
        /// Serial number from the active instrument.
        /// </summary>
        /// <returns></returns>
        public string SerialNumber()
        {
            if (_engine == null)
            {
                return string.Empty;
            }

            return _engine.GetInstrument().SerialNumber;
        }

        /// <summary>
        /// Instructs Platform to pause execution.
        /// </summary>
        /// <param name="pause">True to pause</param>
        public void Pause(bool pause)
        {
            if (_engine != null)
            {
                _engine.PauseExecution(pause);
            }
        }

        /// <summary>
        /// Is engine pausable function.
        /// </summary>
        /// <returns>Boolean pause execution</returns>
        public bool HasPause()
        {
            return _engine != null && _engine.HasPauseExecution();
        }

        /// <summary>
        /// Execution preparations.
        /// </summary>
        /// <param name="session">session in execution</param>
        protected virtual void ExecutePreparationFunction(Session session)
        {
        }

        /// <summary>
        /// Execute function.
        /// </summary>
        /// <param name="session">session in execution.</param>
        protected virtual void ExecuteFunction(Session session)
        {
            var leaveWithLidOpen = false;

            var leavePlate = Repository.Instance.StoredApplicationSettings.LeavePlateInAfterExecution;

            // Lid height adjustment and leaving the lid open are fixed off in the base run;
            // subclasses override ExecuteFunction to change them.
            Decimal adjustLidHeight = 0M;

            Engine.ExecuteSession(session, leavePlate, adjustLidHeight, leaveWithLidOpen, false);
        }

        /// <summary>
        /// Preexecution checker initializer.
        /// </summary>
        protected virtual void InitializePreExecutionChecker()
        {
            PreExecutionChecker = new PreExecutionChecker<IProtocolRules>();
        }

        /// <summary>
        /// Domain step creator (not all plugins need one).
        /// </summary>
        /// <returns>Domain step creator</returns>
        protected virtual IDomainStepCreator GetDomainStepCreator()
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        /// Fill extra data for UI related to run logging (not all plugins need this).
        /// </summary>
        /// <param name="log">Result (not full at this point) to complete</param>
        /// <param name="session">Related session</param>
        protected virtual void FillViewData(ExecutionLog log, Session session)
        {
            throw new NotImplementedException("Not implemented in base class");
        }

        /// <summary>
        ///  Handle continous incoming runlogdatas.
        /// </summary>
        /// <param name="runLog">data from the fixture.</param>
        protected void HandleRunLogData(IRunLogData runLog)
        {
            // Run-log data that arrives with no session running is dropped, since the mapping
            // needs the session and its user.
            if (SessionInExecution != null)
            {
                var log = MapToData(runLog);
                // The base FillViewData throws, so subclasses that receive run logs must override
                // it.
                FillViewData(log, SessionInExecution);

                _runlogs.OnNext(log);
            }
        }

        /// <summary>
        /// SessionAborted event handled directly from the current engine.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">session aborted eargs with reason and possible error information</param>
        protected void FireSessionAbortedEvent(object sender, SessionAbortedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, SessionAborted);
        }

        /// <summary>
        /// SessionExecuted event handled directly from the current engine.
        /// </summary>
        /// <param name="sender">Session executed from current worker engine.</param>
        /// <param name="e">Session executed event args</param>
        protected void FireSessionExecutedEvent(object sender, SessionExecutedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, SessionExecuted);
        }

        /// <summary>
        /// Subscribe engine response.
        /// </summary>
        protected void SubscribeToEngineResponses()
        {
            _engine.NewResponse += _engine_NewResponse;
            _engine.RunLogEvent += _engine_RunLogEvent;
        }

        /// <summary>
        /// Unsubscribe engine response.
        /// </summary>
        protected void UnSubscribeToEngineResponses()
        {
            _engine.NewResponse -= _engine_NewResponse;
            _engine.RunLogEvent -= _engine_RunLogEvent;
        }

        /// <summary>
        /// Handler for  end of the session.
        /// </summary>
        /// <param name="sender">engine object</param>
        /// <param name="e">processed session, result and  device status</param>
        protected virtual void HandleSessionExecuted(object sender, SessionExecutedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, SessionExecuted);

            // Listeners get SessionExecuted before the response handlers are detached and the
            // session is cleared.
            UnSubscribeToEngineResponses();

            SendAllDataSavedNotification();

            SessionInExecution = null;
        }

        /// <summary>
        /// Notify that all data is saved to the Database.
        /// </summary>
        protected void SendAllDataSavedNotification()
        {
            AllDataSaved?.Invoke(this, null);
        }

        /// <summary>
        /// Handle session aborted event.
        /// </summary>
        /// <param name="sender">engine object</param>
        /// <param name="e">end session info</param>
        protected virtual void HandleEngineSessionAborted(object sender, SessionAbortedEventArgs e)
        {
            // The abort finishes only once the engine no longer takes commands; otherwise it is
            // left to a later event.
            if (!_engine.TakingCommands() && (SessionInExecution != null))
            {
                AbortEnded(sender, e);
            }
        }

        /// <summary>
        /// Handle possible abort talk ended event.
        /// </summary>
        /// <param name="sender">execution engine</param>
        /// <param name="e">abort info</param>
        protected virtual void AbortEnded(object sender, SessionAbortedEventArgs e)
        {
            // The final response of an abort may carry a last run-log entry, which is published
            // before the session is cleared.
            if (e.Reponse != null && e.Reponse.RunLogData != null)
            {
                HandleRunLogData(e.Reponse.RunLogData);
            }

            UnSubscribeToEngineResponses();
            this.EngineHandleEvent(sender, e, SessionAborted);
            // Clearing the session after the event lets SessionAborted listeners still see a
            // running session.
            SessionInExecution = null;
            Aborting = false;
            SendAllDataSavedNotification();
        }

        /// <summary>
        /// Map runlog data, fill missing parts of session log.
        /// </summary>
        /// <param name="runLogData">Raw data from platform service</param>
        /// <returns>Execution log</returns>
        private ExecutionLog MapToData(IRunLogData runLogData)
        {
            var execution = new ExecutionLog { Id = Guid.NewGuid() };

            execution.Session = SessionInExecution;
            execution.User = SessionInExecution.User;

            execution.EntryTime = runLogData.Time;
            execution.Severity = runLogData.Severity;
            execution.MessageType = (Int32?)runLogData.Type;
            execution.IsControlStep = runLogData.IsControlStep;
            // An empty step id, or a step notification, leaves StepId unset on the log entry.
            if (runLogData.StepId != Guid.Empty && runLogData.Type != MessageType.StepNotification)
            {
                execution.StepId = runLogData.StepId;
            }

            execution.Message = runLogData.Message;

            return execution;
        }

        /// <summary>
        /// Run log event handler.
        /// </summary>
        /// <param name="sender">engine</param>
        /// <param name="e">run log event args</param>
        private void _engine_RunLogEvent(object sender, RunLogEventArgs e)
        {
            HandleRunLogData(e.RunLogData);
        }

        /// <summary>
        /// New response handler.
        /// </summary>
        /// <param name="sender">engine</param>
        /// <param name="e">response event args</param>
        private void _engine_NewResponse(object sender, ResponseEventArgs e)
        {
            if (e.Response.RunLogData != null)
            {
                HandleRunLogData(e.Response.RunLogData);
            }

            // Observers of Responses are notified before the NewResponse event handlers.
            _responses.OnNext(e.Response);
            this.EngineHandleEvent(sender, e, NewResponse);
        }

        /// <summary>
        /// Abort from instrument event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">session aborted info</param>
        private void _engine_AbortFromInstrument(object sender, SessionAbortedEventArgs e)
        {
            // Ignored if no session is running, so a later abort cannot end the same session
            // twice.
            if (SessionInExecution != null)
            {
                AbortEnded(sender, e);
            }
        }

        /// <summary>
        /// Engine session aborted event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">session aborted info</param>
        private void _engine_SessionAborted(object sender, SessionAbortedEventArgs e)
        {
            HandleEngineSessionAborted(sender, e);
        }

        /// <summary>
        /// Engine communication error event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">communication error info</param>
        private void _engine_CommunicationError(object sender, CommunicationMessageEventArgs e)
        {
            this.EngineHandleEvent(sender, e, CommunicationError);
        }

        /// <summary>
        /// Engine step started event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">step started info</param>
        private void _engine_StepStarted(object sender, StepStartedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, StepStarted);
        }

        /// <summary>
        /// Engine step ended event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">step ended info</param>
        private void _engine_StepEnded(object sender, StepEndedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, StepEnded);
        }

        /// <summary>
        /// Engine session executed event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">result of the session exeution</param>
        private void _engine_SessionExecuted(object sender, SessionExecutedEventArgs e)
        {
            HandleSessionExecuted(sender, e);
        }

        /// <summary>
        /// Engine execution error event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">execution error info</param>
        private void _engine_ExecutionError(object sender, ExecutionErrorEventArgs e)
        {
            this.EngineHandleEvent(sender, e, ExecutionError);
        }

        /// <summary>
        /// Engine user action event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">instructions for the user</param>
        private void _engine_UserAction(object sender, UserActionEventArgs e)
        {
            this.EngineHandleEvent(sender, e, UserAction);
        }

        /// <summary>
        /// Engine step iteration changed event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">current iteration info</param>
        private void _engine_CurrentLoopIteration(object sender, StepIterationChangedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, CurrentLoopIteration);
        }

        /// <summary>
        /// Control session quit event.
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">session aborted info</param>
        private void _engine_QuitFromInstrument(object sender, SessionAbortedEventArgs e)
        {
            this.EngineHandleEvent(sender, e, QuitFromInstrument);
        }

        /// <summary>
        /// Engine event handler.
        /// </summary>
        /// <typeparam name="T">type of the event</typeparam>
        /// <param name="sender">sender</param>
        /// <param name="e">event info</param>
        /// <param name="handler">external handler</param>
        private void EngineHandleEvent<T>(object sender, T e, EventHandler<T> handler)
        {
            if (handler != null)
            {
                // The service, not the engine, is passed as sender; the engine sender argument is
                // discarded.
                handler(this, e);
            }
        }

        /// <summary>
        /// Engine removal cleanup.
        /// </summary>
        private void RemoveOldEngine()
        {
            if (_engine != null)
            {
                _engine.NewResponse -= _engine_NewResponse;
                _engine.RunLogEvent -= _engine_RunLogEvent;
                _engine.SessionExecuted -= _engine_SessionExecuted;
                _engine.ExecutionError -= _engine_ExecutionError;
                _engine.UserAction -= _engine_UserAction;
                _engine.SessionAborted -= _engine_SessionAborted;
                _engine.CommunicationError -= _engine_CommunicationError;
                _engine.StepStarted -= _engine_StepStarted;
                _engine.StepEnded -= _engine_StepEnded;
                _engine.CurrentLoopIteration -= _engine_CurrentLoopIteration;
                _engine.QuitFromInstrument -= _engine_QuitFromInstrument;
                _engine.AbortFromInstrument -= _engine_AbortFromInstrument;
                _engine = null;
            }
        }

        /// <summary>
        /// Update session protocol step order with the given guid order list argument.
        /// </summary>
        /// <param name="session">session to update</param>
        /// <param name="protocolStepsInOrder">order list for protocol steps</param>
        /// <returns>updated session</returns>
        private Session UpdateSessionProtocolOrder(Session session, List<Guid> protocolStepsInOrder)
        {
            // Steps missing from the order list get index -1 and sort first; OrderBy is stable, so
            // their relative order is kept. For example, order [B, A] on steps A, B, C gives C, B,
            // A.
            session.Protocol.ProtocolSteps = session.Protocol.ProtocolSteps.OrderBy(x => protocolStepsInOrder.IndexOf(x.Id)).ToList();

            return session;
        }
    }
}
