using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Detects the instruments plugged into the system (implemented by the instrument plug-ins).
    /// </summary>
    public interface IInstrumentPoller : IDisposable
    {
        event EventHandler<InstrumentInfoEventArgs> NewInstrument;

        event EventHandler<InstrumentInfoEventArgs> LostInstrument;

        bool Disposed { get; }

        void Start();

        void Stop();

        void PollNow();

        /// <summary>
        /// The serial is not reported for the given milliseconds.
        /// </summary>
        void TemporaryIgnore(string serialNumber, int milliseconds);
    }

    /// <summary>
    /// Creates the execution engine of an instrument (implemented by the instrument plug-ins).
    /// </summary>
    public interface IEngineCreator
    {
        IExecutionEngine Create(string product, string serialNumber, string commProtocol, bool generateCommunicationsLog);
    }

    /// <summary>
    /// The instrument as its engine talks to it.
    /// </summary>
    public interface IActualInstrument
    {
        string SerialNumber { get; }

        string CurrentFWVersion { get; }

        string MinimumSupportedFWVersion { get; }

        string GetErrorMessage(int errorCode, bool isWarning, bool isError, bool translate);
    }

    /// <summary>
    /// Drives one instrument: connection, procedures and session runs (implemented by the instrument plug-ins).
    /// </summary>
    public interface IExecutionEngine : IDisposable
    {
        event EventHandler<ResponseEventArgs> NewResponse;

        event EventHandler<HandshakeDoneEventArgs> HandshakeDone;

        event EventHandler<SessionAbortedEventArgs> QuitFromInstrument;

        event EventHandler<SessionAbortedEventArgs> AbortFromInstrument;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        event EventHandler<SessionExecutedEventArgs> SessionExecuted;

        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        event EventHandler<UserActionEventArgs> UserAction;

        event EventHandler<SessionAbortedEventArgs> SessionAborted;

        event EventHandler<StepStartedEventArgs> StepStarted;

        event EventHandler<StepEndedEventArgs> StepEnded;

        event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        event EventHandler<RunLogEventArgs> RunLogEvent;

        bool InitializeConnection();

        bool IsConnected();

        void Disconnect();

        void CloseConnection();

        void HandleConnectionLost();

        bool HasSpecialShutdown();

        void AppShutDown();

        void WriteInstrumentLog(string message, Exception exception);

        void SetGenerateCommunicationsLog(bool onOff);

        Instrument GetInstrument();

        IActualInstrument GetActualInstrument();

        void PostHandshakeModelUpdate(Instrument instrument);

        void InstrumentDomainModelUpdated(Instrument instrument);

        bool ExecuteInstrumentProcedure(IInstrumentProcedure procedure);

        void SendEak();

        void ExecuteSession(Session session, bool leavePlate, decimal adjustLidHeight, bool leaveWithLidOpen, bool verification);

        bool Executing();

        bool TakingCommands();

        void Abort(AbortType abortType, string reason);

        void PauseExecution(bool pause);

        bool HasPauseExecution();

        void HandleUserAction(IUserActionPackage userActionPackage);

        Guid GetCurrentStepId();
    }

    /// <summary>
    /// A procedure that an instrument runs outside a session.
    /// </summary>
    public interface IInstrumentProcedure
    {
        InstrumentAsyncProcedures Procedure { get; }
    }

    /// <summary>
    /// A response of an instrument.
    /// </summary>
    public interface IResponse
    {
        CommandType CommandType { get; }

        bool IsOnlyInfo { get; }

        bool HasData { get; }

        double IncubatorTemperature { get; }

        double CuvetteTemperature { get; }

        double OxygenLevel { get; }

        double CarbonDioxideLevel { get; }

        IRunLogData RunLogData { get; }
    }

    /// <summary>
    /// An entry of an instrument's run log.
    /// </summary>
    public interface IRunLogData
    {
        DateTime Time { get; }

        int Severity { get; }

        MessageType Type { get; }

        bool IsControlStep { get; }

        Guid StepId { get; }

        string Message { get; }
    }

    /// <summary>
    /// How a run is aborted.
    /// </summary>
    public enum AbortType
    {
        AbortNowNoActions
    }

    /// <summary>
    /// The command that a response answers.
    /// </summary>
    public enum CommandType
    {
        None,
        ReadTemperatures,
        ReadIOChannels,
        Measure
    }

    /// <summary>
    /// Kind of a run-log entry.
    /// </summary>
    public enum MessageType
    {
        Info,
        StepNotification,
        Error
    }

    /// <summary>
    /// Whether the application supports an instrument, as its handshake finds.
    /// </summary>
    public enum InstrumentCompatibility
    {
        NotSupported = 0,
        Supported = 1,
        FullyCompatible = Supported
    }

    /// <summary>
    /// Kind of a communication message of an engine.
    /// </summary>
    public enum CommunicationMessageType
    {
        HandshakeFail,
        StartupChecksFailed,
        UnknownInstrument,
        InstrumentProcedureError,
        DebugModeConnect,
        FirmwareUpdate
    }

    /// <summary>
    /// Progress of an instrument procedure.
    /// </summary>
    public enum InstrumentProcedureStatus
    {
        Starting,
        Started,
        Complete,
        Aborted
    }

    /// <summary>
    /// The procedures that an instrument runs outside a session.
    /// </summary>
    public enum InstrumentAsyncProcedures
    {
        Abort,
        Shake
    }

    /// <summary>
    /// Outcome of the handshake with an instrument.
    /// </summary>
    public class HandshakeDoneEventArgs : EventArgs
    {
        public bool Success { get; set; }

        public InstrumentCompatibility Compatibility { get; set; }

        public bool StartupChecksOk { get; set; }

        public List<string> CheckItems { get; set; }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }
    }

    /// <summary>
    /// A communication message, mostly an error, from an instrument's engine.
    /// </summary>
    public class CommunicationMessageEventArgs : EventArgs
    {
        public string SerialNumber { get; set; }

        public string Message { get; set; }

        public CommunicationMessageType Type { get; set; }

        public int Code { get; set; }

        public int InstrumentErrorCode { get; set; }

        public bool IsPopup { get; set; }

        public List<string> StartupChecks { get; set; }
    }

    /// <summary>
    /// An instrument found, lost or updated.
    /// </summary>
    public class InstrumentInfoEventArgs : EventArgs
    {
        public InstrumentInfo Instrument { get; set; }

        public int Info { get; set; }
    }

    /// <summary>
    /// A new status of an instrument procedure.
    /// </summary>
    public class InstrumentProcedureEventArgs : EventArgs
    {
        public InstrumentAsyncProcedures Procedure { get; set; }

        public InstrumentProcedureStatus Status { get; set; }
    }

    /// <summary>
    /// An instrument whose firmware is older than the minimum required.
    /// </summary>
    public class FirmwareUpdateRequiredEventArgs : EventArgs
    {
        public string SerialNumber { get; set; }

        public string CurrentFwVersion { get; set; }

        public string MinimumRequiredFwVersion { get; set; }
    }

    /// <summary>
    /// A response of an instrument.
    /// </summary>
    public class ResponseEventArgs : EventArgs
    {
        public IResponse Response { get; set; }
    }

    /// <summary>
    /// A new run-log entry of an instrument.
    /// </summary>
    public class RunLogEventArgs : EventArgs
    {
        public IRunLogData RunLogData { get; set; }
    }

    /// <summary>
    /// A run that ended early, with the instrument's response.
    /// </summary>
    public class SessionAbortedEventArgs : EventArgs
    {
        public IResponse Reponse { get; set; }
    }

    /// <summary>
    /// A session that has run to its end.
    /// </summary>
    public class SessionExecutedEventArgs : EventArgs
    {
        public Session Session { get; set; }
    }

    /// <summary>
    /// An error during a run.
    /// </summary>
    public class ExecutionErrorEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The instrument asks the user for an action during a run.
    /// </summary>
    public class UserActionEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A step of the running session has started.
    /// </summary>
    public class StepStartedEventArgs : EventArgs
    {
        public Guid StepId { get; set; }
    }

    /// <summary>
    /// A step of the running session has ended.
    /// </summary>
    public class StepEndedEventArgs : EventArgs
    {
        public Guid StepId { get; set; }
    }

    /// <summary>
    /// A loop of the running session has begun its next iteration.
    /// </summary>
    public class StepIterationChangedEventArgs : EventArgs
    {
    }
}
