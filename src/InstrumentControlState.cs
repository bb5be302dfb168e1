/*
 * Serializes control of one instrument's execution engine. CreateEngine builds the engine for
 * Info, subscribes to its events, optionally waits for the connection handshake, and then starts a
 * single worker that takes queued Task<bool> actions and runs them one at a time in queue order.
 * Public commands such as Initialize, CloseConnection, Abort and ExecuteInstrumentProcedure wrap
 * their work in an unstarted task, queue it and block on its Result, so each caller waits until
 * the worker has run its action. Engine event handlers update Info.State, remember the state
 * reached by the handshake in _afterInitState so it can be restored after busy periods, signal the
 * handshake trigger and re-raise the events to subscribers. DisposeEngine cancels the worker token
 * and detaches the handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.ApplicationServices
{
  public class InstrumentControlState
  {
    private readonly IEngineCreator _creator;

    /// <summary>
    /// Hands the handshake outcome from the engine's event handlers to the thread waiting in
    /// CreateEngine or in an Initialize action. Its event is auto-reset, so each Set releases one
    /// WaitOne, and a Set that comes before the wait is kept and lets the wait return at once.
    /// </summary>
    private readonly InitializationTrigger _trigger;

    /// <summary>
    /// Unbounded queue of unstarted tasks. The worker loop in CreateEngine starts each one and
    /// waits for it to end before taking the next, so at most one queued action runs at a time.
    /// </summary>
    private readonly BlockingCollection<Task<bool>> _actions;

    /// <summary>
    /// Cancelled by DisposeEngine, which ends the worker loop. A later CreateEngine gives its new
    /// worker a new source, so actions queued after it run again.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Worker loop task. It stays null until the first successful CreateEngine, and while it is
    /// null CloseConnection, DisposeConnection and HandleConnectionLost return true without queuing
    /// anything.
    /// </summary>
    private Task _executeTask;

    /// <summary>
    /// Cleared at the start of CreateEngine. When set, CreateEngine disconnects after a successful
    /// handshake, and CloseConnection goes ahead even without forceClose.
    /// </summary>
    private bool _releaseWhenNotNeeded;

    /// <summary>
    /// Kept so that the next engine built by CreateEngine is created with this logging choice.
    /// </summary>
    private bool _generateInstrumentCommunicationsLog;

    /// <summary>
    /// State reached by the last handshake: Initialized, InitializationFailed,
    /// IncompatibleFirmwareVersion or HandshakeFailed. ReleaseEngine and an abort from the
    /// instrument restore it only from Busy, while a completed or aborted procedure restores it
    /// from any state.
    /// </summary>
    private InstrumentState _afterInitState;

    public InstrumentControlState(IEngineCreator creator)
    {
      this._creator = creator;
      this._trigger = new InitializationTrigger();
      this._actions = new BlockingCollection<Task<bool>>();
      this._cts = new CancellationTokenSource();
    }

    public event EventHandler<Tuple<string, IResponse>> NewResponseEvent;

    public event EventHandler<HandshakeDoneEventArgs> HandshakeDoneEvent;

    public event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;

    public event EventHandler<CommunicationMessageEventArgs> InstrumentError;

    public event EventHandler<string> AbortFromInstrument;

    public event EventHandler<string> QuitFromInstrument;

    public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

    public event EventHandler<Tuple<Instrument, bool>> InstrumentModelChanged;

    public InstrumentInfo Info { get; set; }

    public IExecutionEngine Engine { get; private set; }

    public bool Initializing { get; private set; }

    /// <summary>
    /// Returns true once an engine exists and the worker is started. Returns false when the creator
    /// gives no engine, when InitializeConnection refuses, or when the handshake reports failure,
    /// and disposes the engine in the last two cases. Info must be set beforehand, because its
    /// type, serial number and protocol pick the engine; a null protocol is passed as an empty
    /// string.
    /// </summary>
    public bool CreateEngine(bool initializeConnection = true)
    {
      var rc = false;
      this._releaseWhenNotNeeded = false;
      var product = InstrumentIdentification.GetProduct(this.Info.InstType);
      this.Engine = this._creator.Create(product, this.Info.SerialNumber, this.Info.CommProtocol ?? string.Empty, this._generateInstrumentCommunicationsLog);
      if (this.Engine != null)
      {
        this.Engine.NewResponse += this.Engine_NewResponse;
        this.Engine.HandshakeDone += this.Engine_HandshakeDone;
        this.Engine.QuitFromInstrument += this.Engine_QuitFromInstrument;
        this.Engine.AbortFromInstrument += this.Engine_AbortFromInstrument;
        this.Engine.CommunicationError += this.Engine_CommunicationError;
        this.Engine.InstrumentProcedure += this.Engine_InstrumentProcedure;
        if (initializeConnection)
        {
          // Set before InitializeConnection so that an UnknownInstrument error arriving during the
          // handshake signals the trigger instead of leaving this thread waiting.
          this.Initializing = true;
          if (this.Engine.InitializeConnection())
          {
            // Blocks until Engine_HandshakeDone, or the UnknownInstrument branch of
            // Engine_CommunicationError, sets the trigger. InitSuccess then holds ea.Success or
            // false.
            this._trigger.Event.WaitOne();
            this.Initializing = false;

            if (!this._trigger.InitSuccess)
            {
              // DisposeEngine also cancels _cts, so the next CreateEngine finds it cancelled and
              // makes a new source before starting its worker.
              this.DisposeEngine(this.Engine);
              return rc;  // false
            }

            if (this._releaseWhenNotNeeded)
            {
              this.Engine.Disconnect();
              Thread.Sleep(1000);
              // Only Initialized is lowered to Connected; failed or incompatible states set by the
              // handshake stay as they are.
              if (this.Info.State == InstrumentState.Initialized)
              {
                this.Info.State = InstrumentState.Connected;
              }
            }
          }
          else
          {
            this.Initializing = false;
            this.DisposeEngine(this.Engine);
            return rc; // false;
          }
        }

        // Starts the worker only after the connection step, so actions queued during
        // initialization wait until it has finished. The worker keeps the token it starts with.
        if (this._cts.IsCancellationRequested)
        {
          this._cts = new CancellationTokenSource();
        }

        var token = this._cts.Token;
        this._executeTask = Task.Factory.StartNew(() =>
            {
              try
              {
                Task<bool> item;
                // TryTake waits practically without limit (int.MaxValue milliseconds). It throws
                // OperationCanceledException when the token is cancelled, and the empty catch
                // turns that into a normal end of the loop.
                while (this._actions.TryTake(out item, int.MaxValue, token))
                {
                  // Start runs the action on the default scheduler, and WaitAll holds the loop
                  // here until it finishes, so the blocked caller and the next action are both
                  // ordered behind it.
                  item.Start();
                  Task.WaitAll(item);
                }
              }
              catch (OperationCanceledException)
              {
              }
            });

        rc = true;
      }

      return rc;
    }

    /// <summary>
    /// Re-runs the handshake through the worker and returns whether it succeeded. Returns false
    /// without touching the connection when the state is already Initialized, InitializationFailed
    /// or Busy, or when an initialization is in progress. The caller blocks on Result until a
    /// worker started by CreateEngine runs the action.
    /// </summary>
    public bool Initialize()
    {
      var action = new Task<bool>(() =>
      {
        if (this.Info.State == InstrumentState.Initialized ||
            this.Info.State == InstrumentState.InitializationFailed ||
            this.Info.State == InstrumentState.Busy)
        {
          this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.Initialize(): Instrument \"{0}\" State already \"{1}\".",
                                                       this.Info.SerialNumber,
                                                       this.Info.State),
                                                       null);
          return false;
        }

        if (this.Initializing)
        {
          this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.Initialize(): Instrument \"{0}\" ALREADY Initializing.",
                                                       this.Info.SerialNumber),
                                         null);
          return false;
        }

        this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.Initialize(): Instrument \"{0}\" Initializing.",
                                                     this.Info.SerialNumber),
                                       null);
        Console.WriteLine(@"Initialize");
        this.Initializing = true;
        var rc = this.Engine.InitializeConnection();
        if (rc)
        {
          // Same wait as in CreateEngine: the handshake or an UnknownInstrument error sets the
          // trigger, and the stored outcome becomes the result.
          this._trigger.Event.WaitOne();
          rc = this._trigger.InitSuccess;
        }

        this.Initializing = false;
        return rc;
      });
      this._actions.Add(action);
      return action.Result;
    }

    /// <summary>
    /// Disconnects through the worker only when forceClose, the stored release flag or the
    /// releaseWhenNotNeeded argument is set. Example: CloseConnection() with all three clear only
    /// logs and returns true, and the connection stays open.
    /// </summary>
    public bool CloseConnection(bool forceClose = false, bool releaseWhenNotNeeded = false)
    {
      this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): BEGIN", null);
      if ((!forceClose) && (!this._releaseWhenNotNeeded) && (!releaseWhenNotNeeded))
      {
        this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): No forceClose, No releaseWhenNotNeeded, do NOTHING", null);
        return true;
      }

      if (this._executeTask == null)
      {
        this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): Nothing is running so do not try to disconnect", null);
        return true;
      }

      var action = new Task<bool>(() =>
      {
        // UserInCharge states come from Engine_QuitFromInstrument. While the instrument is in
        // them, the action leaves the connection alone and the call returns false.
        if (this.Info.State == InstrumentState.UserInCharge || this.Info.State == InstrumentState.UserInChargeGlpMode)
        {
          this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): User is still in charge of this instrument so no disconnects etc.", null);
          return false;
        }

        // Polls every 100 ms, so Disconnect is called only once the engine no longer reports that
        // it is executing.
        while (this.Engine.Executing())
        {
          this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): WAITING FOR Engine.Executing.", null);
          Thread.Sleep(100);
        }

        Console.WriteLine(@"Disconnect");
        this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): Engine.Disconnect.", null);
        this.Engine.Disconnect();
        // With forceClose, the action also waits after Disconnect until Executing turns false.
        if (forceClose)
        {
          this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): ForceClose, waiting execution to end.", null);
          while (this.Engine.Executing())
          {
            Thread.Sleep(100);
          }
        }

        this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): NOT Ascent instrument, set InstrumentState.Connected.", null);
        // Sets Connected whatever the previous state was, and subscribers are told through
        // InstrumentInfoUpdate.
        this.Info.State = InstrumentState.Connected;
        this.SendInstrumentInfoUpdated();
        this.Engine.WriteInstrumentLog("InstrumentControlState.CloseConnection(): TRUE.", null);
        return true;
      });
      this._actions.Add(action);
      return action.Result;
    }

    /// <summary>
    /// Queues an immediate AbortNowNoActions and blocks until the worker has run it, so the abort
    /// is ordered behind any action already in the queue rather than overtaking it.
    /// </summary>
    public void Abort()
    {
      this.Engine.WriteInstrumentLog("InstrumentControlState.Abort(): BEGIN", null);
      var action = new Task<bool>(() =>
      {
        this.Engine.WriteInstrumentLog("InstrumentControlState.Abort(): Engine.Abort()", null);
        this.Engine.Abort(AbortType.AbortNowNoActions, null);
        return true;
      });
      this._actions.Add(action);
      var rc = action.Result;
    }

    /// <summary>
    /// Applies at once to an existing engine and is kept for engines created later.
    /// </summary>
    public void SetGenerateInstrumentCommunicationsLog(bool onOff)
    {
      this._generateInstrumentCommunicationsLog = onOff;
      if (this.Engine != null)
      {
        this.Engine.SetGenerateCommunicationsLog(onOff);
      }
    }

    /// <summary>
    /// Marks the instrument Busy, raising InstrumentInfoUpdate only when the state changes, then
    /// runs the procedure on the worker and returns the engine's result. Info.State goes back to
    /// _afterInitState when the engine reports the procedure Complete or Aborted.
    /// </summary>
    public bool ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
    {
      this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.ExecuteInstrumentProcedure({0}): BEGIN", procedure.Procedure), null);
      var action = new Task<bool>(() =>
      {
        if (this.Info.State != InstrumentState.Busy)
        {
          this.Engine.WriteInstrumentLog("InstrumentControlState.ExecuteInstrumentProcedure(): Set Info.State = InstrumentState.Busy", null);
          this.Info.State = InstrumentState.Busy;
          this.SendInstrumentInfoUpdated();
        }

        this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.ExecuteInstrumentProcedure(): this.Engine.ExecuteInstrumentProcedure({0})", procedure.Procedure), null);
        return this.Engine.ExecuteInstrumentProcedure(procedure);
      });
      this._actions.Add(action);

      return action.Result;
    }

    /// <summary>
    /// Sets Busy through the queue so the change is ordered with other actions; ReleaseEngine
    /// undoes it.
    /// </summary>
    public void MarkAsBusy()
    {
      var action = new Task<bool>(() =>
      {
        if (this.Info.State != InstrumentState.Busy)
        {
          this.Info.State = InstrumentState.Busy;
          this.SendInstrumentInfoUpdated();
        }

        return true;
      });
      this._actions.Add(action);
      var rc = action.Result;
    }

    /// <summary>
    /// Restores _afterInitState only from Busy. From any other state the action changes nothing and
    /// raises no update.
    /// </summary>
    public void ReleaseEngine()
    {
      var action = new Task<bool>(() =>
      {
        if (this.Info.State == InstrumentState.Busy)
        {
          this.Info.State = this._afterInitState;
          this.SendInstrumentInfoUpdated();
        }

        return true;
      });
      this._actions.Add(action);
      var rc = action.Result;
    }

    /// <summary>
    /// Disposes the engine from inside the worker, so disposal happens after every action queued
    /// earlier. Returns true without queuing when no worker has been started.
    /// </summary>
    public bool DisposeConnection()
    {
      if (this._executeTask == null)
      {
        return true;
      }

      var action = new Task<bool>(() =>
      {
        // Disposing cancels the token, so the worker stops after this action and nothing queued
        // later runs until CreateEngine starts a new worker.
        this.DisposeEngine(this.Engine);
        return true;
      });
      this._actions.Add(action);
      return action.Result;
    }

    /// <summary>
    /// Passes the connection loss to the engine in queue order, and skips the call when no engine
    /// was created.
    /// </summary>
    public bool HandleConnectionLost()
    {
      if (this._executeTask == null)
      {
        return true;
      }

      var action = new Task<bool>(() =>
      {
        if (this.Engine != null)
        {
          this.Engine.HandleConnectionLost();
        }

        return true;
      });
      this._actions.Add(action);
      return action.Result;
    }

    /// <summary>
    /// Runs directly on the caller's thread rather than through the queue, and only in the
    /// Connected, Initialized or Busy states; in any other state the update is dropped.
    /// </summary>
    public void InstrumentDomainModelUpdated(Instrument instrumentFromDB)
    {
      if (this.Info.State == InstrumentState.Connected ||
          this.Info.State == InstrumentState.Initialized ||
          this.Info.State == InstrumentState.Busy)
      {
        // Cannot Lock object, as any of _execute tasks could have a lock while notification is done
        this.Engine.InstrumentDomainModelUpdated(instrumentFromDB);
      }
    }

    /// <summary>
    /// Looks up the message through the instrument object the engine currently holds, so an engine
    /// must exist.
    /// </summary>
    public string GetTranslatedErrorMessage(int errorCode, bool isWarning = true, bool isError = false)
    {
      return this.Engine.GetActualInstrument().GetErrorMessage(errorCode, isWarning, isError, true);
    }

    /// <summary>
    /// Cancels the worker token first, so the loop ends after the action that is running. It then
    /// detaches all six handlers CreateEngine attached before disposing, so events from the old
    /// engine no longer reach this object.
    /// </summary>
    private void DisposeEngine(IExecutionEngine engine)
    {
      if (engine != null)
      {
        this._cts.Cancel();
        engine.NewResponse -= this.Engine_NewResponse;
        engine.HandshakeDone -= this.Engine_HandshakeDone;
        engine.QuitFromInstrument -= this.Engine_QuitFromInstrument;
        engine.AbortFromInstrument -= this.Engine_AbortFromInstrument;
        engine.CommunicationError -= this.Engine_CommunicationError;
        engine.InstrumentProcedure -= this.Engine_InstrumentProcedure;
        engine.Dispose();
      }
    }

    /// <summary>
    /// Runs the state update and notifications in HandshakeDone before setting the trigger, so a
    /// waiter in CreateEngine or Initialize resumes with Info.State already updated.
    /// </summary>
    private void Engine_HandshakeDone(object sender, HandshakeDoneEventArgs ea)
    {
      var engine = sender as IExecutionEngine;
      engine.WriteInstrumentLog(string.Format("InstrumentControlState.Engine_HandshakeDone(): Instrument \"{0}\" Connection Initialized event received.",
                                              engine.GetActualInstrument().SerialNumber),
                                null);
      this.HandshakeDone(engine, ea, this.Info);
      engine.WriteInstrumentLog(string.Format("InstrumentControlState.Engine_HandshakeDone(): Instrument \"{0}\" Trigger _trigger.Event.Set().",
                                              engine.GetActualInstrument().SerialNumber),
                                null);
      this._trigger.InitSuccess = ea.Success;
      this._trigger.Event.Set();
    }

    /// <summary>
    /// UnknownInstrument only sets the state and, during initialization, ends the wait with
    /// failure; it does not raise InstrumentError. Codes 1167 and 5 are dropped with no state
    /// change and no event. Any other error sets WakenUp for procedure errors, or
    /// CommunicationProblem otherwise, and then raises InstrumentError.
    /// </summary>
    private void Engine_CommunicationError(object sender, CommunicationMessageEventArgs e)
    {
      if (e.Type == CommunicationMessageType.UnknownInstrument)
      {
        this.Info.State = InstrumentState.UnknownInstrument;
        if (this.Initializing)
        {
          this._trigger.InitSuccess = false;
          this._trigger.Event.Set();
        }

        return;
      }

      if (e.Code == 1167)
      {
        return;
      }

      if (e.Code == 5)
      {
        return;
      }

      if (e.Type == CommunicationMessageType.InstrumentProcedureError)
      {
        this.Info.State = InstrumentState.WakenUp;
      }
      else
      {
        this.Info.State = InstrumentState.CommunicationProblem;
      }

      var handler = this.InstrumentError;
      if (handler != null)
      {
        handler(this, e);
      }
    }

    /// <summary>
    /// Maps the handshake outcome to _afterInitState and Info.State. Success with full
    /// compatibility gives Initialized or InitializationFailed, depending on the startup checks.
    /// Success with any other compatibility gives IncompatibleFirmwareVersion and closes the
    /// connection. Failure gives HandshakeFailed. HandshakeDoneEvent and then InstrumentInfoUpdate
    /// are raised in every case.
    /// </summary>
    private void HandshakeDone(IExecutionEngine engine, HandshakeDoneEventArgs ea, InstrumentInfo info)
    {
      if (ea.Success)
      {
        engine.WriteInstrumentLog(string.Format("InstrumentControlStateHandshakeDone(): Instrument \"{0}\" ea.Success.",
                                                engine.GetActualInstrument().SerialNumber),
                                  null);
        if (ea.Compatibility == InstrumentCompatibility.FullyCompatible)
        {
          if (ea.StartupChecksOk)
          {
            engine.WriteInstrumentLog(string.Format("InstrumentControlStateHandshakeDone(): Instrument \"{0}\" startupchecks ok, set _afterInitState = InstrumentState.Initialized",
                                                    engine.GetActualInstrument().SerialNumber),
                                      null);
            this._afterInitState = InstrumentState.Initialized;
          }
          else
          {
            this._afterInitState = InstrumentState.InitializationFailed;
          }

          this.Info.State = this._afterInitState;
        }
        else
        {
          this._afterInitState = InstrumentState.IncompatibleFirmwareVersion;
          info.State = InstrumentState.IncompatibleFirmwareVersion;
          this.Engine.CloseConnection();
        }
      }
      else
      {
        engine.WriteInstrumentLog(string.Format("InstrumentControlStateHandshakeDone(): Instrument \"{0}\" ea.Failed, set info.State = InstrumentState.HandshakeFailed.",
                                                engine.GetActualInstrument().SerialNumber),
                                  null);
        this._afterInitState = InstrumentState.HandshakeFailed;
        info.State = InstrumentState.HandshakeFailed;
      }

      var handler = this.HandshakeDoneEvent;
      if (handler != null)
      {
        handler(this, ea);
      }

      this.SendInstrumentInfoUpdated();
    }

    private void Engine_InstrumentProcedure(object sender, InstrumentProcedureEventArgs ea)
    {
      var engine = sender as IExecutionEngine;
      this.HandleInstrumentProcedureEvent(engine, ea);
    }

    /// <summary>
    /// The UserInCharge state set here makes later CloseConnection actions return false until
    /// another state replaces it.
    /// </summary>
    private void Engine_QuitFromInstrument(object sender, SessionAbortedEventArgs e)
    {
      this.Info.State = InstrumentState.UserInCharge;
      this.SendInstrumentInfoUpdated();
      var handler = this.QuitFromInstrument;
      if (handler != null)
      {
        handler(this, this.Info.SerialNumber);
      }
    }

    /// <summary>
    /// The event carries the live Info object rather than a copy, and every caller here leaves info
    /// at 0.
    /// </summary>
    private void SendInstrumentInfoUpdated(int info = 0)
    {
      var handler = this.InstrumentInfoUpdate;
      if (handler != null)
      {
        handler(this, new InstrumentInfoEventArgs { Instrument = this.Info, Info = info });
      }
    }

    /// <summary>
    /// Leaves Busy for the post-handshake state, then raises AbortFromInstrument with the serial
    /// number whatever the state was.
    /// </summary>
    private void Engine_AbortFromInstrument(object sender, SessionAbortedEventArgs e)
    {
      if (this.Info.State == InstrumentState.Busy)
      {
        this.Info.State = this._afterInitState;
        this.SendInstrumentInfoUpdated();
      }

      var handler = this.AbortFromInstrument;
      if (handler != null)
      {
        handler(this, this.Info.SerialNumber);
      }
    }

    /// <summary>
    /// Forwards only info-only responses and ReadIOChannels responses that carry data. Example: a
    /// ReadIOChannels response with HasData true passes even when IsOnlyInfo is false, and copies
    /// its oxygen and carbon dioxide levels into Info. A ReadTemperatures response updates the
    /// temperatures only when it is info-only.
    /// </summary>
    private void Engine_NewResponse(object sender, ResponseEventArgs ea)
    {
      if (ea.Response.IsOnlyInfo ||
          ((ea.Response.CommandType == CommandType.ReadIOChannels) && ea.Response.HasData))
      {
        if (ea.Response.CommandType == CommandType.ReadTemperatures)
        {
          this.Info.IncubatorTemperature = ea.Response.IncubatorTemperature;
          this.Info.CuvetteTemperature = ea.Response.CuvetteTemperature;
        }
        else if (ea.Response.CommandType == CommandType.ReadIOChannels)
        {
          this.Info.OxygenLevel = ea.Response.OxygenLevel;
          this.Info.CarbonDioxideLevel = ea.Response.CarbonDioxideLevel;
        }

        var handler = this.NewResponseEvent;
        if (handler != null)
        {
          handler(this, new Tuple<string, IResponse>(this.Info.SerialNumber, ea.Response));
        }
      }
    }

    private void HandleInstrumentProcedureEvent(IExecutionEngine engine, InstrumentProcedureEventArgs ea)
    {
      this.Engine.WriteInstrumentLog(string.Format("InstrumentControlState.HandleInstrumentProcedureEvent(): BEGIN InstrumentProcedurestatus={0}",
                                                   ea.Status),
                                     null);
      // Snapshot taken so that InstrumentInfoUpdate is raised below only when this status actually
      // changed Info.State.
      var previousInfo = this.Info.Copy(false);
      switch (ea.Status)
      {
        case InstrumentProcedureStatus.Starting:
        case InstrumentProcedureStatus.Started:
          this.Engine.WriteInstrumentLog("InstrumentControlState.HandleInstrumentProcedureEvent(): Set Info.State = InstrumentState.Busy", null);
          this.Info.State = InstrumentState.Busy;
          break;

        case InstrumentProcedureStatus.Complete:
        case InstrumentProcedureStatus.Aborted:

          this.Engine.WriteInstrumentLog($"InstrumentControlState.HandleInstrumentProcedureEvent(): Info.State = {this._afterInitState}", null);

          // This is added because domain model takes too long to update in this event and the downstream events cannot consume this information on the device before its updated in the excecutioner. 
          if (InstrumentModelChanged != null)
          {
            // Raised before Info.State is restored, passing the engine's instrument together with
            // true.
            var instrument = engine.GetInstrument();
            this.InstrumentModelChanged(this, new Tuple<Instrument, bool>(instrument, true));
          }

          this.Info.State = this._afterInitState;
          break;
      }

      if (previousInfo.State != this.Info.State)
      {
        this.SendInstrumentInfoUpdated();
      }

      var handler = this.InstrumentProcedure;
      // Subscribers get a copy of Info as the sender, not this object.
      handler?.Invoke(this.Info.Copy(false), ea);

      // An aborted procedure, other than an Abort procedure itself, is followed by SendEak on the
      // engine that raised the event.
      if (ea.Status == InstrumentProcedureStatus.Aborted &&
          ea.Procedure != InstrumentAsyncProcedures.Abort)
      {
        this.Engine.WriteInstrumentLog($"InstrumentControlState.HandleInstrumentProcedureEvent(): Info.State = {this._afterInitState} SEND EAK", null);
        engine.SendEak();
      }
    }

    /// <summary>
    /// InitSuccess starts true and is overwritten by each handshake or UnknownInstrument error. It
    /// is never reset between waits, so a wait reads the value left by the signal that released it.
    /// </summary>
    private class InitializationTrigger
    {
      public InitializationTrigger()
      {
        this.Event = new AutoResetEvent(false);
        this.InitSuccess = true;
      }

      public AutoResetEvent Event { get; set; }

      public bool InitSuccess { get; set; }
    }
  }
}
