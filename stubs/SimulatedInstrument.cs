// Stand-in for the instrument plug-in's execution engine and the device behind it: a simulated
// instrument that connects with a handshake, runs instrument procedures and session runs on its own
// threads and raises the events a device raises.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// A simulated instrument: its execution engine and the device it talks to.
    /// </summary>
    public class SimulatedInstrument : IExecutionEngine, IActualInstrument
    {
        /// <summary>
        /// Milliseconds a handshake, a procedure and a session step take.
        /// </summary>
        private const int HandshakeTime = 20;
        private const int ProcedureTime = 40;
        private const int StepTime = 30;

        /// <summary>
        /// Error code of a refused handshake.
        /// </summary>
        private const int HandshakeErrorCode = 12;

        /// <summary>
        /// The device's error texts by code.
        /// </summary>
        private static readonly Dictionary<int, string> ErrorTexts = new Dictionary<int, string>
        {
            { 3, "Lamp failure." },
            { 7, "Plate carrier jammed." },
            { HandshakeErrorCode, "No answer to the handshake." },
            { 21, "Incubator over temperature." }
        };

        /// <summary>
        /// Guards the run and procedure flags; waits and pulses on it steer pause and abort.
        /// </summary>
        private readonly object _runLock = new object();

        private Instrument _instrument;
        private bool _connected;
        private bool _executing;
        private bool _procedureRunning;
        private bool _paused;
        private bool _abortRequested;
        private bool _takingCommands = true;
        private AbortType _abortType;
        private Guid _currentStepId;

        /// <summary>
        /// Creates the engine of the device with the serial number; product names its type. The
        /// simulated link works alike over every communication protocol.
        /// </summary>
        public SimulatedInstrument(string product, string serialNumber, string commProtocol, bool generateCommunicationsLog)
        {
            GenerateCommunicationsLog = generateCommunicationsLog;
            Plugged = true;
            _instrument = new Instrument
            {
                Id = Guid.NewGuid(),
                SerialNumber = serialNumber,
                InstrumentType = InstrumentIdentification.GetInstrumentType(InstrumentIdentification.GetProductId(product)),
                MajorVersion = 1,
                MinorVersion = 4,
                Build = 2
            };
        }

        public event EventHandler<ResponseEventArgs> NewResponse;

        public event EventHandler<HandshakeDoneEventArgs> HandshakeDone;

        public event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;

        public event EventHandler<SessionAbortedEventArgs> AbortFromInstrument;

        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        public event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        public event EventHandler<UserActionEventArgs> UserAction;

        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        public event EventHandler<StepStartedEventArgs> StepStarted;

        public event EventHandler<StepEndedEventArgs> StepEnded;

        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        public event EventHandler<RunLogEventArgs> RunLogEvent;

        /// <summary>
        /// When true, the device refuses the next handshakes.
        /// </summary>
        public bool FailHandshake { get; set; }

        /// <summary>
        /// False once the device is pulled out: it can no longer be connected.
        /// </summary>
        public bool Plugged { get; set; }

        /// <summary>
        /// True once the engine is disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The communications-log switch.
        /// </summary>
        public bool GenerateCommunicationsLog { get; private set; }

        /// <summary>
        /// The last user action handed to the engine.
        /// </summary>
        public IUserActionPackage LastUserAction { get; private set; }

        public string SerialNumber
        {
            get { return _instrument.SerialNumber; }
        }

        public string CurrentFWVersion
        {
            get { return string.Format("{0}.{1}.{2}", _instrument.MajorVersion, _instrument.MinorVersion, _instrument.Build); }
        }

        public string MinimumSupportedFWVersion
        {
            get { return "1.2.0"; }
        }

        /// <summary>
        /// Opens the connection; the handshake ends on another thread with HandshakeDone. An open
        /// connection is kept as it is; a disposed engine or a pulled device cannot connect.
        /// </summary>
        public bool InitializeConnection()
        {
            if (IsDisposed || !Plugged)
            {
                return false;
            }

            if (_connected)
            {
                return true;
            }

            var fail = FailHandshake;
            Task.Run(() =>
            {
                Thread.Sleep(HandshakeTime);
                _connected = !fail;
                WriteInstrumentLog(fail ? "Handshake refused." : "Handshake done.", null);
                HandshakeDone?.Invoke(this, fail
                    ? new HandshakeDoneEventArgs { Success = false, ErrorCode = HandshakeErrorCode, ErrorMessage = GetErrorMessage(HandshakeErrorCode, false, true, true) }
                    : new HandshakeDoneEventArgs { Success = true, Compatibility = InstrumentCompatibility.Supported, StartupChecksOk = true, CheckItems = new List<string>() });
            });
            return true;
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public void Disconnect()
        {
            _connected = false;
        }

        public void CloseConnection()
        {
            _connected = false;
        }

        public void HandleConnectionLost()
        {
            _connected = false;
        }

        public bool HasSpecialShutdown()
        {
            return false;
        }

        /// <summary>
        /// The application closes: the device is left disconnected.
        /// </summary>
        public void AppShutDown()
        {
            WriteInstrumentLog("Application shut down.", null);
            _connected = false;
        }

        /// <summary>
        /// Writes to the trace when the communications log is on.
        /// </summary>
        public void WriteInstrumentLog(string message, Exception exception)
        {
            if (GenerateCommunicationsLog)
            {
                Trace.WriteLine(string.Format("{0}; {1:O}; {2}{3}", SerialNumber, DateTime.Now, message, exception == null ? string.Empty : " " + exception.Message));
            }
        }

        public void SetGenerateCommunicationsLog(bool onOff)
        {
            GenerateCommunicationsLog = onOff;
        }

        /// <summary>
        /// The device's model: its identity and firmware, or the stored model handed back to it.
        /// </summary>
        public Instrument GetInstrument()
        {
            return _instrument;
        }

        public IActualInstrument GetActualInstrument()
        {
            return this;
        }

        /// <summary>
        /// An error text of the device: "Error 7: Plate carrier jammed.", or "Warning ..." for a warning.
        /// </summary>
        public string GetErrorMessage(int errorCode, bool isWarning, bool isError, bool translate)
        {
            string text;
            if (!ErrorTexts.TryGetValue(errorCode, out text))
            {
                text = "Unknown error.";
            }

            return string.Format("{0} {1}: {2}", isError ? "Error" : isWarning ? "Warning" : "Message", errorCode, text);
        }

        public void PostHandshakeModelUpdate(Instrument instrument)
        {
            _instrument = instrument;
        }

        public void InstrumentDomainModelUpdated(Instrument instrument)
        {
            _instrument = instrument;
        }

        /// <summary>
        /// Starts the procedure on another thread: Started, then Complete (or Aborted when the
        /// engine is aborted meanwhile). False when the device is not connected.
        /// </summary>
        public bool ExecuteInstrumentProcedure(IInstrumentProcedure procedure)
        {
            if (!_connected)
            {
                return false;
            }

            lock (_runLock)
            {
                _procedureRunning = true;
                _abortRequested = false;
            }

            Task.Run(() =>
            {
                InstrumentProcedure?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure.Procedure, Status = InstrumentProcedureStatus.Started });
                bool aborted;
                lock (_runLock)
                {
                    aborted = WaitUnlessAborted(ProcedureTime);
                    _procedureRunning = false;
                }

                InstrumentProcedure?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure.Procedure, Status = aborted ? InstrumentProcedureStatus.Aborted : InstrumentProcedureStatus.Complete });
            });
            return true;
        }

        /// <summary>
        /// Acknowledges an error or abort to the device.
        /// </summary>
        public void SendEak()
        {
            WriteInstrumentLog("EAK", null);
        }

        /// <summary>
        /// Runs the protocol's steps in order on another thread.
        /// </summary>
        public void ExecuteSession(Session session, bool leavePlate, decimal adjustLidHeight, bool leaveWithLidOpen, bool verification)
        {
            lock (_runLock)
            {
                _executing = true;
                _takingCommands = true;
                _abortRequested = false;
                _paused = false;
            }

            var steps = new List<Step>(session.Protocol.ProtocolSteps);
            Task.Run(() => Run(session, steps));
        }

        public bool Executing()
        {
            return _executing;
        }

        public bool TakingCommands()
        {
            return _takingCommands;
        }

        /// <summary>
        /// Ends the running session or procedure; AbortNowNoActions also cuts the current step short.
        /// </summary>
        public void Abort(AbortType abortType, string reason)
        {
            lock (_runLock)
            {
                if (_executing || _procedureRunning)
                {
                    _abortRequested = true;
                    _abortType = abortType;
                    Monitor.PulseAll(_runLock);
                }
            }
        }

        /// <summary>
        /// A paused run waits before its next step.
        /// </summary>
        public void PauseExecution(bool pause)
        {
            lock (_runLock)
            {
                _paused = pause;
                Monitor.PulseAll(_runLock);
            }
        }

        public bool HasPauseExecution()
        {
            return true;
        }

        public void HandleUserAction(IUserActionPackage userActionPackage)
        {
            LastUserAction = userActionPackage;
        }

        public Guid GetCurrentStepId()
        {
            return _currentStepId;
        }

        public void Dispose()
        {
            _connected = false;
            IsDisposed = true;
        }

        /// <summary>
        /// The run: per step StepStarted, a step notification in the run log, the measurement
        /// response and StepEnded; then SessionExecuted, or SessionAborted after an abort.
        /// </summary>
        private void Run(Session session, List<Step> steps)
        {
            var aborted = false;
            for (var i = 0; i < steps.Count && !aborted; i++)
            {
                var step = steps[i];
                lock (_runLock)
                {
                    while (_paused && !_abortRequested)
                    {
                        Monitor.Wait(_runLock);
                    }

                    aborted = _abortRequested;
                }

                if (aborted)
                {
                    break;
                }

                _currentStepId = step.Id;
                StepStarted?.Invoke(this, new StepStartedEventArgs { StepId = step.Id });
                RunLogEvent?.Invoke(this, new RunLogEventArgs { RunLogData = new SimulatedRunLogData(0, MessageType.StepNotification, step.Id, string.Format("Step {0} started.", i + 1)) });
                lock (_runLock)
                {
                    aborted = WaitUnlessAborted(StepTime) && _abortType == AbortType.AbortNowNoActions;
                }

                if (!aborted)
                {
                    var measured = new SimulatedRunLogData(0, MessageType.Info, step.Id, string.Format("Step {0} measured.", i + 1));
                    NewResponse?.Invoke(this, new ResponseEventArgs { Response = new SimulatedResponse(CommandType.Measure, measured) });
                    StepEnded?.Invoke(this, new StepEndedEventArgs { StepId = step.Id });
                    lock (_runLock)
                    {
                        aborted = _abortRequested;
                    }
                }
            }

            _currentStepId = Guid.Empty;
            if (aborted)
            {
                _takingCommands = false;
                _executing = false;
                var log = new SimulatedRunLogData(2, MessageType.Error, Guid.Empty, "Run aborted.");
                SessionAborted?.Invoke(this, new SessionAbortedEventArgs { Reponse = new SimulatedResponse(CommandType.None, log) });
            }
            else
            {
                _executing = false;
                SessionExecuted?.Invoke(this, new SessionExecutedEventArgs { Session = session });
            }
        }

        /// <summary>
        /// Waits the milliseconds unless an abort comes; true when aborted. Called under the run lock.
        /// </summary>
        private bool WaitUnlessAborted(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!_abortRequested)
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    break;
                }

                Monitor.Wait(_runLock, left);
            }

            return _abortRequested;
        }
    }

    /// <summary>
    /// A response of the simulated instrument.
    /// </summary>
    public class SimulatedResponse : IResponse
    {
        public SimulatedResponse(CommandType commandType, IRunLogData runLogData)
        {
            CommandType = commandType;
            HasData = commandType == CommandType.Measure;
            RunLogData = runLogData;
        }

        public CommandType CommandType { get; private set; }

        public bool IsOnlyInfo
        {
            get { return false; }
        }

        public bool HasData { get; private set; }

        public double IncubatorTemperature { get; }

        public double CuvetteTemperature { get; }

        public double OxygenLevel { get; }

        public double CarbonDioxideLevel { get; }

        public IRunLogData RunLogData { get; private set; }
    }

    /// <summary>
    /// A run-log entry of the simulated instrument, timed when it is made.
    /// </summary>
    public class SimulatedRunLogData : IRunLogData
    {
        public SimulatedRunLogData(int severity, MessageType type, Guid stepId, string message)
        {
            Time = DateTime.UtcNow;
            Severity = severity;
            Type = type;
            StepId = stepId;
            Message = message;
        }

        public DateTime Time { get; private set; }

        public int Severity { get; private set; }

        public MessageType Type { get; private set; }

        public bool IsControlStep
        {
            get { return false; }
        }

        public Guid StepId { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// An instrument procedure of the simulated instrument.
    /// </summary>
    public class SimulatedProcedure : IInstrumentProcedure
    {
        public SimulatedProcedure(InstrumentAsyncProcedures procedure)
        {
            Procedure = procedure;
        }

        public InstrumentAsyncProcedures Procedure { get; private set; }
    }
}
