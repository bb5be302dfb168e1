/*
 * Keeps one control state per instrument serial in a concurrent dictionary and connects the
 * instrument poller, the repository and per-instrument execution engines. When the poller reports
 * a serial, the service either refreshes an existing state, adds a handler-less Locked entry when
 * the repository holds a lock for it, or creates a full state with an engine on a thread-pool
 * task. Events from each state are passed on as this service's events, and responses go into the
 * Responses stream. A successful handshake adds or updates the instrument in the repository. The
 * repository lock is taken after initialization and released on close, loss, errors and removal,
 * and these paths also take the state out of the dictionary. Disposal stops subscriptions, shuts
 * down connected engines, waits for running executions, then stops the poller.
 */
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.FileStorage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Instrument service is the main service component for instrument communications.
    /// It provides API for communicating and control single instruments, list available instruments and provides
    /// mechanism for receiving instrument messages.
    /// </summary>
    public class InstrumentService : BaseService, IInstrumentService
    {
        /// <summary>
        /// Handed to the poller's TemporaryIgnore together with a serial when a connection is
        /// closed or an engine is about to be created; the unit is whatever TemporaryIgnore uses.
        /// </summary>
        private const int IgnoreTime = 1500;

        private readonly IInstrumentPoller _poller;
        private readonly IEngineCreator _engineCreator;
        /// <summary>
        /// Receives every response raised by any control state through
        /// InstControl_NewResponseEvent, and is disposed in Dispose after the engines are shut
        /// down.
        /// </summary>
        private readonly Subject<Tuple<string, IResponse>> _responses = new Subject<Tuple<string, IResponse>>();
        /// <summary>
        /// Keyed by serial number. An entry is either a full state with all service handlers
        /// attached, created in CreateEngineForNewInstrument, or a placeholder with none attached,
        /// added for a serial locked in the repository.
        /// </summary>
        private readonly ConcurrentDictionary<string, InstrumentControlState> _instruments = new ConcurrentDictionary<string, InstrumentControlState>();
        /// <summary>
        /// Copied into every new control state and pushed to existing ones by
        /// SetGenerateInstrumentCommunicationsLog; it also decides whether this class writes its
        /// own connection log lines.
        /// </summary>
        private bool _generateInstrumentCommunicationsLog;
        /// <summary>
        /// Level used for the communications log lines; it is Error while logging is switched on
        /// and Debug otherwise.
        /// </summary>
        private LogLevel _logLevel = Domain.LogLevel.Debug;

        /// <summary>
        /// Create an instance.
        /// </summary>
        /// <param name="poller">Instrument poller used to detect connected instruments</param>
        /// <param name="engineCreator">Engine creator class used to create new execution engines related to instrument</param>
        /// <param name="log">Log mechanism response for logging</param>
        /// <param name="eventPublisher">Event publisher mechanism for sending events</param>
        /// <param name="authorization">Authorization service, responsible for authorizing users for instrument actions</param>
        /// <param name="appSettings">Application configuration settings</param>
        /// <param name="start">Conditional start directive for polling. Default value will start polling.</param>
        public InstrumentService(IInstrumentPoller poller, IEngineCreator engineCreator, ILog log, IEventPublisher eventPublisher, IAuthorization authorization, Dictionary<string, string> appSettings, bool start = true) :
            base(log, eventPublisher, authorization)
        {
            // ObserveOn the default scheduler runs ReCheckLockedInstruments away from the
            // publishing thread; the subscription goes into Disposables so Dispose ends it before
            // engines are shut down.
            var subscription = EventPublisher.GetEvent<CheckLockedInstrumentsEvent>().ObserveOn(Scheduler.Default).Subscribe(ReCheckLockedInstruments);
            Disposables.Add(subscription);
            _poller = poller;
            _engineCreator = engineCreator;
            // The poller handlers are attached before StartPolling so the first detections reach
            // this service; with start false the caller must call StartPolling itself.
            _poller.NewInstrument += _poller_NewInstrument;
            _poller.LostInstrument += _poller_LostInstrument;
            if (start)
            {
                StartPolling();
            }
        }

        /// <summary>
        /// Returns available connected instruments communicating with the system.
        /// </summary>
        public IEnumerable<InstrumentInfo> AvailableInstruments
        {
            // Placeholders and full states are both listed unless their info is marked Ignored;
            // ToList returns a snapshot that later dictionary changes do not affect.
            get { return _instruments.Where(i => !i.Value.Info.Ignored).Select(i => i.Value.Info).ToList(); }
        }
        /// <summary>
        /// Returns messages responded from instruments.
        /// </summary>
        public IObservable<Tuple<string, IResponse>> Responses
        {
            get { return _responses; }
        }

        /// <summary>
        /// Event triggered when new instrument is detected from system.
        /// </summary>
        public event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;
        /// <summary>
        /// Event triggered when error or warning in communications with instruments.
        /// </summary>
        public event EventHandler<CommunicationMessageEventArgs> InstrumentError;
        /// <summary>
        /// Event triggered when instrument procedure state changes.
        /// </summary>
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;
        /// <summary>
        /// Event triggered when firmware update required.
        /// </summary>
        public event EventHandler<FirmwareUpdateRequiredEventArgs> FirmwareUpdateRequired;
        /// <summary>
        /// Event triggered when instrument abort signal received.
        /// </summary>
        public event EventHandler<string> AbortFromInstrument;
        /// <summary>
        /// Event triggered when instrument information is changed in local repository.
        /// </summary>
        public event EventHandler<Instrument> InstrumentUpdated;

        /// <summary>
        /// Store a new instrument to system for manual detection.
        /// </summary>
        /// <param name="instrument">Instrument</param>
        public void AddInstrument(Instrument instrument)
        {
            // A blank name gets the type name and serial, so type name "X" with serial "42"
            // becomes "X 42".
            if (string.IsNullOrWhiteSpace(instrument.Name))
            {
                instrument.Name = String.Format("{0} {1}", instrument.InstrumentType.Name, instrument.SerialNumber);
            }

            // int.MinValue is treated as an unset temperature and stored as 0.
            if (instrument.IncubatorSetTemperature == int.MinValue)
            {
                instrument.IncubatorSetTemperature = 0;
            }

            // The static lock makes adds from every service instance run one at a time.
            lock (_addNewLock)
            {
                Repository.Instance.AddInstrument(instrument);
            }
        }

        /// <summary>
        /// Manual adding
        /// </summary>
        public void ManualAddInstrument(Instrument instrument)
        {
            // Snapshot instrument are added to database from manual instrument selection dialog where serial number is not known.
            if (!instrument.IsSnapshot && IsInstrumentInDB(instrument.SerialNumber))
            {
                // A non-snapshot whose serial is already stored is rejected, so the repository
                // holds one record per real serial.
                throw new Exception("Instrument already found from DB");
            }

            if (string.IsNullOrEmpty(instrument.InstrumentType.Identifier))
            {
                // An empty identifier is filled in from the product id before the instrument is
                // stored.
                instrument.InstrumentType.Identifier = InstrumentIdentification.GetInstrumentIdentifier(instrument.InstrumentType.ProductId);
            }

            AddInstrument(instrument);
        } 

        /// <summary>
        /// Returns true if instrument has been detected previously and stored in system.
        /// </summary>
        /// <param name="serialNumber">Instrument serial number</param>
        /// <returns></returns>
        public bool IsInstrumentInDB(string serialNumber)
        {
            return Repository.Instance.InstrumentExists(serialNumber);
        }

        /// <summary>
        /// Returns all instruments that has been detected and stored in system.
        /// </summary>
        /// <param name="includeChilds">If true, child instruments are also returned.</param>
        /// <param name="includeSnapshots">If true, instrument models used for snapshots are also returned.</param>
        /// <returns></returns>
        public IEnumerable<Instrument> GetInstruments(bool includeChilds = false, bool includeSnapshots = false)
        {
            // includeChilds is ignored; snapshot instruments are listed only when includeSnapshots is true.
            return Repository.Instance.GetAllInstruments(includeSnapshots);
        }

        /// <summary>
        /// Get instrument from storage with given serial.
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public Instrument GetInstrument(string serial)
        {
            return Repository.Instance.GetInstrument(serial, true);
        }

        /// <summary>
        /// Update instrument information
        /// </summary>
        /// <param name="changedInstrument">Instrument with updated values</param>
        /// <param name="updateAutoPrime">if true, updates AutoprimeState.</param>
        /// <returns></returns>
        public virtual bool UpdateInstrument(Instrument changedInstrument, bool updateAutoPrime)
        {
            return Repository.Instance.UpdateInstrument(changedInstrument, updateAutoPrime);
        }

        /// <summary>
        /// Remove instrument from system using instruments serial number.
        /// </summary>
        /// <param name="serial">Instrument serial number</param>
        public virtual void RemoveInstrument(string serial)
        {
            // The instrument is unlocked and its live state detached before its repository record
            // is deleted.
            UnlockAndRemoveInstrument(serial);
            Repository.Instance.RemoveInstrument(serial);
        }

        /// <summary>
        /// Rename the instrument
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="newName"></param>
        public virtual void RenameInstrument(string serialNumber, string newName)
        {
            Repository.Instance.RenameInstrument(serialNumber, newName);

            // InstrumentUpdated is raised on a task, and subscribers get the instrument as read
            // back from the repository after the rename.
            SendInstrumentUpdatedEventAsync(serialNumber);
        }

        /// <summary>
        /// Start polling enabling instrument service to detect connected instruments.
        /// </summary>
        public void StartPolling()
        {
            _poller.Start();
        }

        /// <summary>
        /// Check if we have execution engine created for a instrument
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public bool HasEngine(string serial)
        {
            // False both for an unknown serial and for a state without an engine, such as a Locked
            // placeholder.
            if (!_instruments.ContainsKey(serial))
                return false;
            if (_instruments[serial].Engine == null)
                return false;
            return true;
        }

        /// <summary>
        /// Get instrument engine
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="markAsBusy"></param>
        /// <returns></returns>
        public IExecutionEngine GetExistingEngine(string serial, bool markAsBusy = false)
        {
            // An unknown serial gives null and nothing is marked busy; a known serial whose state
            // has no engine also gives null.
            if (_instruments.ContainsKey(serial))
            {
                InstrumentControlState state = _instruments[serial];
                if (markAsBusy)
                    state.MarkAsBusy();

                return state.Engine;
            }
            return null;
        }

        /// <summary>
        /// Release instrument engine
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public bool ReleaseEngine(string serial)
        {
            // False only when no state exists for the serial; otherwise the state's engine is
            // released and true is returned.
            if (!_instruments.ContainsKey(serial))
                return false;
            _instruments[serial].ReleaseEngine();
            return true;
        }

        /// <summary>
        /// Initializes instrument control state instrument engine connection
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool InitializeConnection(string serialNumber)
        {
            // An unknown serial fails at once without touching the repository lock.
            if (!_instruments.ContainsKey(serialNumber))
                return false;

            InstrumentControlState state = _instruments[serialNumber];
            var initialized = state.Initialize();
            // The repository lock is taken only after a successful initialization.
            if (initialized)
                SendLockInstrument(serialNumber, state);

            return initialized;
        }

        /// <summary>
        /// Does nothing when the value is unchanged; otherwise each existing state is switched, and
        /// states created later get the value in CreateEngineForNewInstrument.
        /// </summary>
        public void SetGenerateInstrumentCommunicationsLog(bool onOff)
        {
            if (_generateInstrumentCommunicationsLog == onOff)
                return;

            _generateInstrumentCommunicationsLog = onOff;
            if (_generateInstrumentCommunicationsLog)
            {
                _logLevel = Domain.LogLevel.Error;
            }
            else
            {
                _logLevel = Domain.LogLevel.Debug;         
            }

            foreach (var pair in _instruments)
            {
                pair.Value.SetGenerateInstrumentCommunicationsLog(onOff);
            }
        }

        /// <summary>
        /// Closes instrument connection and releases all resources.
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="forceClose"></param>
        /// <returns></returns>
        public bool CloseConnection(string serial, bool forceClose)
        {
            // An unknown serial counts as already closed and returns true.
            if (!_instruments.ContainsKey(serial))
                return true;
            var closeConn = _instruments[serial];
            // The serial is put on the poller's ignore list before the close so the poller does
            // not report it again while the connection goes down.
            _poller.TemporaryIgnore(serial, IgnoreTime);
            var closeSuccess = closeConn.CloseConnection(forceClose, false);
            // The repository lock is released only when the close succeeded; a failed close leaves
            // it held.
            if (closeSuccess)
                SendUnLockInstrument(serial);
            return closeSuccess;
        }

        /// <summary>
        /// Abort all executions with instrument.
        /// </summary>
        /// <param name="instrumentSerialNumber"></param>
        public void Abort(string instrumentSerialNumber)
        {
            // Uses the dictionary indexer, so an unknown serial throws KeyNotFoundException.
            _instruments[instrumentSerialNumber].Abort();
        }

        /// <summary>
        /// Tries to reconnect the communications with instrument
        /// </summary>
        /// <param name="instrumentSerialNumber"></param>
        public void TryInstrumentReconnection(string instrumentSerialNumber)
        {
            // A forced close happens first, then the connection is disposed and the state taken
            // out, the old info is announced, and an immediate poll lets the poller report the
            // instrument again so a fresh state is built through _poller_NewInstrument.
            CloseConnection(instrumentSerialNumber, true);
            // CloseConnection does not remove the state, so the indexer still finds it here.
            var instrumentState = _instruments[instrumentSerialNumber];
            instrumentState.DisposeConnection();
            UnlockAndRemoveInstrument(instrumentSerialNumber); // Remove from being available in GUI
            var instrumentInfoEvent = InstrumentInfoUpdate;
            if (instrumentInfoEvent != null)
                instrumentInfoEvent(this, new InstrumentInfoEventArgs() { Instrument = instrumentState.Info });

            PollNow();
        }

        /// <summary>
        /// Initializes instrument procedure executions to instrument.
        /// </summary>
        /// <param name="instrumentSerialNumber">Serial number of instrument</param>
        /// <param name="procedure">Procedure to initialize execution with</param>
        /// <returns></returns>
        public bool ExecuteInstrumentProcedure(string instrumentSerialNumber, IInstrumentProcedure procedure)
        {
            // The indexer throws KeyNotFoundException for a serial with no state.
            return _instruments[instrumentSerialNumber].ExecuteInstrumentProcedure(procedure);
        }   

        /// <summary>
        /// Connect and simulator with serial number
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public bool ConnectSimulator(string serial)
        {
            // A serial with no live state is accepted only if the repository has it stored as a
            // simulator; then a state and engine are created on the calling thread, including the
            // sleep in CreateEngineForNewInstrument.
            if (!_instruments.ContainsKey(serial))
            {
                Instrument instSim = GetInstrument(serial);
                if (instSim != null && instSim.IsSimulator)
                {
                    var info = new InstrumentInfo { InstType = instSim.InstrumentType, SerialNumber = serial };
                    CreateEngineForNewInstrument(info);
                }
                else
                    return false;
            }
            
            InstrumentControlState inst = _instruments[serial];
            // An update event is raised whether the state was just created or already present.
            SendChangedEvent(new InstrumentInfoEventArgs() { Instrument = inst.Info });

            return true;
        }

        /// <summary>
        /// Polls the instruments immediately.
        /// </summary>
        public void PollNow()
        {
            _poller.PollNow();
        }

        /// <summary>
        /// Get translated message from system for error and show in user interface.
        /// </summary>
        /// <param name="instrumentSerial">Instrument serial number</param>
        /// <param name="errorCode">Instrument error code</param>
        /// <param name="isWarning">Is it a warning</param>
        /// <param name="isError">Is it a error</param>
        /// <returns></returns>
        public string GetTranslatedErrorMessage(string instrumentSerial, int errorCode, bool isWarning = true, bool isError = false)
        {
            // The indexer throws KeyNotFoundException for a serial with no state.
            return _instruments[instrumentSerial].GetTranslatedErrorMessage(errorCode, isWarning, isError);            
        }

        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            // A second call does nothing.
            if (Disposed) return;

            if (disposing)
            {
                // Subscriptions end first so no lock re-check starts new engines while the rest
                // shuts down.
                Disposables.ForEach(d => d.Dispose());
                // Engines are told to shut down before the wait, and the responses subject is
                // disposed only after both.
                DisconnectAllEnginesOnDispose();
                WaitForEngineExecutionsToFinish();
                _responses.Dispose();
                // The poller is stopped only if it has not already been disposed.
                if (!_poller.Disposed) { _poller.Stop(); }
            }

            Disposed = true;
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Reads the installed and minimum supported firmware versions from the engine's actual
        /// instrument, so the state must already have an engine; it is only called from the
        /// handshake handler, which has one.
        /// </summary>
        private static FirmwareUpdateRequiredEventArgs CreateNewFirmwareUpdateRequiredEventArgs(InstrumentControlState instrument)
        {
            var instInfo = instrument.Info;
            var actualInstrument = instrument.Engine.GetActualInstrument();
            return new FirmwareUpdateRequiredEventArgs()
            {
                SerialNumber = instInfo.SerialNumber,
                CurrentFwVersion = actualInstrument.CurrentFWVersion,
                MinimumRequiredFwVersion = actualInstrument.MinimumSupportedFWVersion
            };
        }

        #endregion

        #region private methods

        private void SendLockInstrument(string serialNumber, InstrumentControlState instConnection)
        {
            var inst = GetInstrument(serialNumber);

            // Simulators are never locked in the repository.
            if (!inst.IsSimulator)
                Repository.Instance.LockInstrument(serialNumber);
        }

        private void SendUnLockInstrument(string serial)
        {
            Instrument inst = GetInstrument(serial);

            // Mirrors SendLockInstrument: only non-simulator instruments are unlocked.
            if (!inst.IsSimulator)
                Repository.Instance.UnlockInstrument(serial);
        }

        private void WaitForEngineExecutionsToFinish()
        {
            // Engines are copied to a list first so the dictionary can change during the wait.
            var engines = _instruments.Values.Select(i => i.Engine).ToList();
            foreach(IExecutionEngine eng in engines)
            {
                if( eng != null && eng.IsConnected())
                {
                    int waitCount = 0;
                    // Each connected engine gets at most 100 checks 100 ms apart, about 10
                    // seconds, before the wait moves on to the next engine.
                    while(eng.Executing() && waitCount < 100)
                    {
                        ++waitCount;
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// Called by the poller for each detected serial; a known serial is handled on the poller's
        /// thread, while a new or still-initializing one is handled on a task.
        /// </summary>
        private void _poller_NewInstrument(object sender, InstrumentInfoEventArgs e)
        {
            Log.Write(Domain.LogLevel.Debug, "Instrument found: " + e.Instrument.SerialNumber);

            if (_instruments.ContainsKey(e.Instrument.SerialNumber))
            {
                InstrumentControlState instrumentControlState = _instruments[e.Instrument.SerialNumber];
                // A state in the middle of initializing is left alone so a second engine is not
                // started for it.
                if (instrumentControlState.Initializing)
                    return;

                InstrumentInfo instrument = instrumentControlState.Info;
                // A known serial whose info is not Initializing is only refreshed: Locked becomes
                // Available once the repository lock is gone, ConnectionLost is reinitialized, and
                // in both cases an update event is raised with no new engine.
                if (instrument.State != InstrumentState.Initializing)
                {
                    if (instrument.State == InstrumentState.Locked)
                    {
                        if (!IsLocked(e.Instrument.SerialNumber))
                            instrument.State = InstrumentState.Available;
                    }
                    else if (instrument.State == InstrumentState.ConnectionLost)
                    {
                        InitializeConnection(instrument.SerialNumber);
                    }

                    SendChangedEvent(new InstrumentInfoEventArgs{ Instrument = instrument });
                    return;
                }
            }

            // Engine creation sleeps, so it runs on a thread-pool task instead of the poller's
            // thread.
            Task.Factory.StartNew(() =>
                {
                    // The poller's info is copied so the stored state does not share an object
                    // with the poller.
                    var instrumentInfo = e.Instrument.Copy(false);

                    // For a serial locked in the repository only a handler-less placeholder is
                    // added and marked Locked; ReCheckLockedInstruments later replaces it once the
                    // lock is gone.
                    if (IsLocked(e.Instrument.SerialNumber))
                    {
                        if (!_instruments.ContainsKey(instrumentInfo.SerialNumber))
                        {
                            _instruments.TryAdd(instrumentInfo.SerialNumber, new InstrumentControlState(_engineCreator) { Info = instrumentInfo });
                        }
                        instrumentInfo.State = InstrumentState.Locked;
                        SendChangedEvent(new InstrumentInfoEventArgs { Instrument = instrumentInfo });
                        return;
                    }

                    CreateEngineForNewInstrument(instrumentInfo);
                }
            );
        }

        /// <summary>
        /// Called by the poller when a serial disappears; optionally logs the serial ports, marks
        /// the live connection lost, then unlocks, removes and announces the instrument.
        /// </summary>
        private void _poller_LostInstrument(object sender, InstrumentInfoEventArgs e)
        {
            Log.Write(Domain.LogLevel.Debug, "Instrument lost: " + e.Instrument.SerialNumber);
            if (_generateInstrumentCommunicationsLog && !string.IsNullOrWhiteSpace(e.Instrument.CommProtocol))
            {
                string portNames = string.Empty;
                string[] ports = SerialPort.GetPortNames();
                if (ports != null && ports.Any())
                {
                    portNames = string.Join(",", ports);
                }
                // Fields are separated by semicolons: serial, round-trip timestamp, managed thread
                // id padded to eight digits, then the message with protocol and port list, for
                // example "COM1,COM3".
                var logMessage = $"{e.Instrument.SerialNumber}; {DateTime.Now.ToString("O")}; [#{Thread.CurrentThread.ManagedThreadId:D8}];<<; InstrumentService._poller_LostInstrument instrument: {e.Instrument.SerialNumber} Communication protocol \"{e.Instrument.CommProtocol}\" available ports \"{portNames}\"";
                Log.Write(_logLevel, logMessage);
            }

            // Only instruments with a communication protocol have a live connection to mark lost;
            // a serial that is no longer registered (a removed instrument) has none.
            InstrumentControlState lostState;
            if (!string.IsNullOrWhiteSpace(e.Instrument.CommProtocol) && _instruments.TryGetValue(e.Instrument.SerialNumber, out lostState))
            {
                lostState.HandleConnectionLost();
            }

            // Runs even when no state exists; it then only releases the repository lock.
            UnlockAndRemoveInstrument(e.Instrument.SerialNumber);

            // The poller's own event arguments are passed on to InstrumentInfoUpdate subscribers.
            SendChangedEvent(e);
        }

        private void ReCheckLockedInstruments(CheckLockedInstrumentsEvent ev)
        {
            // Enumerating a ConcurrentDictionary while entries are removed does not throw, so
            // removing inside this loop is allowed.
            foreach (var locked in _instruments.Where(e => e.Value.Info.State == InstrumentState.Locked))
            {
                // The placeholder has none of this service's handlers, so it is taken out (only while
                // it is still there) and CreateEngineForNewInstrument builds a joined state for it;
                // its info is no longer Locked, so a later check does not take that state out.
                if (!IsLocked(locked.Value.Info.SerialNumber) && _instruments.TryRemove(locked))
                {
                    locked.Value.Info.State = InstrumentState.Available;
                    // Creation runs on a task because CreateEngineForNewInstrument sleeps.
                    Task.Factory.StartNew(() => {
                        CreateEngineForNewInstrument(locked.Value.Info);
                    });
                }
            }
        }

        /// <summary>
        /// Builds or reuses the state for a serial, waits, puts the serial on the poller's ignore
        /// list, creates the engine, and announces a copy of the resulting info; returns the engine
        /// creation result, or false when the state disappeared during the wait.
        /// </summary>
        private bool CreateEngineForNewInstrument(InstrumentInfo info, bool initializeConnection = true)
        {
            bool initSuccess = false;
            if (_instruments.ContainsKey(info.SerialNumber))
            {
                // An existing state keeps its own info object, so the info passed in is replaced
                // and changes made to the stored one are kept.
                info = _instruments[info.SerialNumber].Info; // outside updates instrument
            }
            else
            {
                // Every service handler is attached here, and UnlockAndRemoveInstrument detaches
                // the same eight handlers.
                var instrumentState = new InstrumentControlState(_engineCreator) {Info = info};
                instrumentState.HandshakeDoneEvent += InstControl_HandshakeDoneEvent;
                instrumentState.InstrumentInfoUpdate += InstControl_InstrumentInfoUpdate;
                instrumentState.InstrumentError += InstControl_InstrumentError;
                instrumentState.QuitFromInstrument += InstControl_QuitFromInstrument;
                instrumentState.AbortFromInstrument += InstControl_AbortFromInstrument;
                instrumentState.NewResponseEvent += InstControl_NewResponseEvent;
                instrumentState.InstrumentProcedure += InstControl_InstrumentProcedure;
                instrumentState.InstrumentModelChanged += InstControl_InstrumentModelChanged;
                instrumentState.SetGenerateInstrumentCommunicationsLog(_generateInstrumentCommunicationsLog);
                // TryAdd does nothing if another thread has added the serial meanwhile; the code
                // below then works with whatever state the dictionary holds.
                _instruments.TryAdd(info.SerialNumber, instrumentState);

                // Workaround to POC instrument simulator issue when 2nd connecting simulator too quickly.
                if(info.InstType.ProductId == 357
                    || (info.InstType.ProductId == 1510)
                    || (info.InstType.ProductId == 1540)
                    || (info.InstType.ProductId == 1530))
                {
                    // Both waits block the calling thread, 2000 ms for the listed product ids and
                    // 500 ms for any other.
                    Thread.Sleep(2000);
                }
                else
                {
                    Thread.Sleep(500);
                }
            }
            
            // Ignoring the serial keeps the poller from reporting it again while the engine
            // connects.
            _poller.TemporaryIgnore(info.SerialNumber, IgnoreTime);
            // The state is looked up again because the instrument may have been lost and removed
            // during the wait.
            if (_instruments.ContainsKey(info.SerialNumber))
            {
                var instConnection = _instruments[info.SerialNumber];

                if (_generateInstrumentCommunicationsLog && !string.IsNullOrWhiteSpace(info.CommProtocol))
                {
                    string portNames = string.Empty;
                    string[] ports = SerialPort.GetPortNames();
                    if (ports != null && ports.Any())
                    {
                        portNames = string.Join(",", ports);
                    }
                    var logMessage = $"{info.SerialNumber}; {DateTime.Now.ToString("O")}; [#{Thread.CurrentThread.ManagedThreadId:D8}];<<; InstrumentService.CreateEngineForNewInstrument instrument: {info.SerialNumber} Communication protocol \"{info.CommProtocol}\" available ports \"{portNames}\"";
                    Log.Write(_logLevel, logMessage);
                }

                // Passing initializeConnection through lets the engine be created with or without
                // opening its connection.
                initSuccess = instConnection.CreateEngine(initializeConnection);

                // Subscribers get a copy so they do not hold the live info object.
                var inst = instConnection.Info.Copy(false);
                SendChangedEvent(new InstrumentInfoEventArgs {Instrument = inst});
            }
            else
            {
                initSuccess = false;
            }

            return initSuccess;
        }

        /// <summary>
        /// Stores the model as an update or a new record, then raises InstrumentUpdated on a task
        /// and hands the stored model to the engine.
        /// </summary>
        private void AddOrUpdateInstrumentToDb(Instrument instrument, bool updateAutoprime)
        {
            if (IsInstrumentInDB(instrument.SerialNumber))
               UpdateInstrument(instrument, updateAutoprime);
            else
                AddInstrument(instrument);
            
            SendInstrumentUpdatedEventAsync(instrument.SerialNumber);
            SendInstrumentUpdatedToEngine(instrument.SerialNumber);
        }

        private void SendInstrumentUpdatedToEngine(string serial)
        {
            var instrument = GetInstrument(serial);
            // The indexer throws if the state was removed before this call.
            _instruments[serial].InstrumentDomainModelUpdated(instrument);
        }

        private bool IsLocked(string serial)
        {
            // The lock state comes from the repository, so it can change between calls.
            return Repository.Instance.IsLockedInstrument(serial);
        }

        private void InstControl_InstrumentInfoUpdate(object sender, InstrumentInfoEventArgs e)
        {
            SendChangedEvent(e);
        }

        private void InstControl_InstrumentError(object sender, CommunicationMessageEventArgs e)
        {
            // All error types other than debug-mode connect and firmware update release the lock
            // and take the state out; the error is forwarded in every case.
            if (e.Type != CommunicationMessageType.DebugModeConnect &&
                e.Type != CommunicationMessageType.FirmwareUpdate)
            {
                UnlockAndRemoveInstrument(e.SerialNumber);
            }

            EventHandler<CommunicationMessageEventArgs> handler = InstrumentError;
            if (handler != null)
                handler(this, e);
        }

        private void InstControl_QuitFromInstrument(object sender, string serial)
        {
            // Unlocks a non-simulator on quit but leaves its state in the dictionary.
            Instrument inst = GetInstrument(serial);

            if (!inst.IsSimulator)
                Repository.Instance.UnlockInstrument(serial);
        }

        private void InstControl_AbortFromInstrument(object sender, string e)
        {
            var handler = AbortFromInstrument;
            if (handler != null)
                handler(this, e);
        }

        private void InstControl_NewResponseEvent(object sender, Tuple<string, IResponse> e)
        {
            // Subscribers of Responses run on the thread that raised the response.
            _responses.OnNext(e);
        }

        private void InstControl_InstrumentProcedure(object sender, InstrumentProcedureEventArgs e)
        {
            var handler = InstrumentProcedure;
            if (handler != null)
                handler(this, e);
        }

        private void InstControl_InstrumentModelChanged(object sender, Tuple<Instrument, bool> e)
        {
            // Item1 is the changed model and Item2 says whether the autoprime state is written
            // too.
            AddOrUpdateInstrumentToDb(e.Item1, e.Item2);
        }

        /// <summary>
        /// Handshake has been done to some instrument, start
        /// polling after so not to confuse instrument
        /// </summary>
        private void InstControl_HandshakeDoneEvent(object sender, HandshakeDoneEventArgs e)
        {
            // The sender must be an InstrumentControlState; the cast throws otherwise.
            InstrumentControlState ictrl = (InstrumentControlState)sender;
            IExecutionEngine engine = ictrl.Engine;
            var tempInst = engine.GetInstrument();

            if (_generateInstrumentCommunicationsLog)
            {
                var debugMessage = $"{engine.GetActualInstrument().SerialNumber}; {DateTime.Now.ToString("O")}; [#{Thread.CurrentThread.ManagedThreadId:D8}];<<; InstrimentServiceInstControl_HandshakeDoneEvent instrument: {engine.GetActualInstrument().SerialNumber}";
                Log.Write(_logLevel, debugMessage);
            }

            // Success with Supported stores the model; success with NotSupported asks for a
            // firmware update; any other compatibility value does nothing; failure is reported as
            // HandshakeFail.
            if (e.Success)
            {
                if (e.Compatibility == InstrumentCompatibility.Supported)
                {
                    if (_generateInstrumentCommunicationsLog)
                    {
                        var debugMessage = $"{engine.GetActualInstrument().SerialNumber}; {DateTime.Now.ToString("O")}; [#{Thread.CurrentThread.ManagedThreadId:D8}];<<; InstrimentServiceInstControl_HandshakeDoneEvent instrument: {engine.GetActualInstrument().SerialNumber} InstrumentCompatibility.Supported";
                        Log.Write(_logLevel, debugMessage);
                    }

                    // The handshake model is stored first, and the stored record is read back so
                    // the engine gets the repository version.
                    AddOrUpdateInstrumentToDb(tempInst, false);
                    var inst = GetInstrument(tempInst.SerialNumber);

                    engine.PostHandshakeModelUpdate(inst);

                    // Failed startup checks are reported with their check items but, because this
                    // skips InstControl_InstrumentError, the state stays registered and locked.
                    if (!e.StartupChecksOk)
                    {
                        var handler = InstrumentError;
                        if (handler != null)
                        {
                            handler(this, new CommunicationMessageEventArgs
                            {
                                SerialNumber = tempInst.SerialNumber,
                                Message = Resources.ApplicationServices.StartupChecksFailedMessage,
                                Type = CommunicationMessageType.StartupChecksFailed,
                                StartupChecks = e.CheckItems
                            });
                        }
                    }
                }
                else if (e.Compatibility == InstrumentCompatibility.NotSupported)
                {
                    // The versions are read from the engine before checking whether anyone
                    // listens.
                    var firmwareUpdateArgs = CreateNewFirmwareUpdateRequiredEventArgs(ictrl);
                    EventHandler<FirmwareUpdateRequiredEventArgs> handler = FirmwareUpdateRequired;
                    if (handler != null)
                    {
                        handler(this, firmwareUpdateArgs);
                        return;
                    }
                }
            }
            else
            {
                string message;
                // A blank error message from the handshake falls back to the generic
                // handshake-failed text.
                if (string.IsNullOrWhiteSpace(e.ErrorMessage))
                {
                    message = Resources.ApplicationServices.HandshakeFailedMessage;
                }
                else
                {
                    message = e.ErrorMessage;
                }

                if (_generateInstrumentCommunicationsLog)
                {
                    var debugMessage = $"{engine.GetActualInstrument().SerialNumber}; {DateTime.Now.ToString("O")}; [#{Thread.CurrentThread.ManagedThreadId:D8}];<<; InstrimentServiceInstControl_HandshakeDoneEvent instrument: {engine.GetActualInstrument().SerialNumber} Handshake failed {e.ErrorCode}:\"{message}\"";
                    Log.Write(_logLevel, debugMessage);
                }

                EventHandler<CommunicationMessageEventArgs> handler = InstrumentError;
                if (handler != null)
                {
                    // Only a positive error code makes the message a popup, so codes 0 or -3 do
                    // not.
                    handler(this, new CommunicationMessageEventArgs
                    {
                        SerialNumber = tempInst.SerialNumber,
                        Message = message,
                        InstrumentErrorCode = e.ErrorCode,
                        IsPopup = e.ErrorCode > 0,
                        Type = CommunicationMessageType.HandshakeFail
                    });
                }
            }
        }

        /// <summary>
        /// Releases the repository lock when the serial is stored, then, for a non-empty serial,
        /// takes its state out and detaches every service handler.
        /// </summary>
        private void UnlockAndRemoveInstrument(string serial)
        {
            var instrument = GetInstrument(serial);
            if (instrument != null)
                Repository.Instance.UnlockInstrument(serial);

            // An empty serial can never be a dictionary key, so the removal is skipped.
            if (string.IsNullOrEmpty(serial))
                return;
            InstrumentControlState instrumentControlState;
            // Of two callers removing the same serial, only the one that takes the state detaches it.
            if (_instruments.TryRemove(serial, out instrumentControlState))
            {
                instrumentControlState.HandshakeDoneEvent -= InstControl_HandshakeDoneEvent;
                instrumentControlState.InstrumentInfoUpdate -= InstControl_InstrumentInfoUpdate;
                instrumentControlState.InstrumentError -= InstControl_InstrumentError;
                instrumentControlState.QuitFromInstrument -= InstControl_QuitFromInstrument;
                instrumentControlState.AbortFromInstrument -= InstControl_AbortFromInstrument;
                instrumentControlState.NewResponseEvent -= InstControl_NewResponseEvent;
                instrumentControlState.InstrumentProcedure -= InstControl_InstrumentProcedure;
                instrumentControlState.InstrumentModelChanged -= InstControl_InstrumentModelChanged;
            }
        }

        /// <summary>
        /// Handlers run on the caller's thread, which may be the poller, a task or an engine
        /// callback.
        /// </summary>
        private void SendChangedEvent(InstrumentInfoEventArgs e)
        {
            EventHandler<InstrumentInfoEventArgs> handler = InstrumentInfoUpdate;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Engines that need a special shutdown are reconnected first if they are disconnected, and
        /// then every connected engine gets AppShutDown.
        /// </summary>
        private void DisconnectAllEnginesOnDispose()
        {
            var engines = _instruments.Values.Select(i => i.Engine).ToList();
            foreach (IExecutionEngine engine in engines)
            {
                if (engine == null) continue;

                if(engine.HasSpecialShutdown() && !engine.IsConnected())
                {
                    engine.InitializeConnection();
                }

                if(engine.IsConnected()) engine.AppShutDown();
            }
        }

        /// <summary>
        /// The handler is read inside the task, so subscribers present when the task runs are
        /// called with the instrument as stored at that moment.
        /// </summary>
        private void SendInstrumentUpdatedEventAsync(string serialNumber)
        {
            Task.Factory.StartNew(() =>
            {
                var handler = InstrumentUpdated;
                if (handler != null)
                {
                    var instrument = GetInstrument(serialNumber);
                    handler(this, instrument);
                }
            });
        }

        #endregion
        /// <summary>
        /// Static, so adds from every InstrumentService instance share this one lock.
        /// </summary>
        private static readonly object _addNewLock = new object();
    }
}
