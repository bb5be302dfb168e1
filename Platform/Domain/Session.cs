using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// State flags of a session.
    /// </summary>
    [Flags]
    public enum SessionState
    {
        Temporary = 0,
        ReadOnly = 1,
        Verified = 2,
        Expired = 4,
        Modified = 8
    }

    /// <summary>
    /// Message types of a session's run-log entries.
    /// </summary>
    public enum SessionAuditTrailMessage
    {
        SESSION_IMPORTED,
        SESSION_STARTED,
        SESSION_END,
        SESSION_ABORTED,
        TEMPERATURE_READ,
        INSTRUMENT_ERROR
    }

    /// <summary>
    /// A measurement session.
    /// </summary>
    public class Session : Entity
    {
        public string Name { get; set; }

        public SessionState State { get; set; }

        public User User { get; set; }

        public Instrument Instrument { get; set; }

        public Protocol Protocol { get; set; }

        public PlateLayout PlateLayout { get; set; }

        public DateTime CreationTime { get; set; }

        public string Version { get; set; }

        public List<Result> Results { get; set; }

        public List<ExecutionLog> ExecutionLogs { get; set; }

        public DateTime? ExecutionStart { get; set; }

        public DateTime? ExecutionEnd { get; set; }

        public List<AuditTrailSession> AuditTrailSessions { get; set; } = new List<AuditTrailSession>();

        public List<SessionSignature> Signatures { get; set; } = new List<SessionSignature>();

        public void AddAuditTrailSession(AuditTrailSession auditTrailSession)
        {
            auditTrailSession.SessionId = Id;
            AuditTrailSessions.Add(auditTrailSession);
        }

        public void AddSignature(SessionSignature signature)
        {
            signature.SessionId = Id;
            Signatures.Add(signature);
        }
    }

    /// <summary>
    /// The steps of a session, in the order they run; a child step stands after its parent.
    /// </summary>
    public class Protocol : Entity
    {
        public List<Step> ProtocolSteps { get; set; } = new List<Step>();

        public void AddStep(Step step)
        {
            ProtocolSteps.Add(step);
        }

        /// <summary>
        /// Adds a step under parent, right after previous (or first under parent when previous is null).
        /// </summary>
        public void AddStep(Step step, Step parent, Step previous)
        {
            step.Parent = parent;
            var anchor = previous ?? parent;
            var index = anchor == null ? -1 : ProtocolSteps.IndexOf(anchor);
            ProtocolSteps.Insert(index + 1, step);
        }
    }

    /// <summary>
    /// A step of a protocol.
    /// </summary>
    public class Step : Entity
    {
        public Step Parent { get; set; }
    }

    /// <summary>
    /// Base of the steps that the plug-ins create.
    /// </summary>
    public class ProtocolStep : Step
    {
    }

    /// <summary>
    /// The plates and sample groups of a session.
    /// </summary>
    public class PlateLayout : Entity
    {
        public List<Plate> Plates { get; set; } = new List<Plate>();

        public List<SampleGroup> SampleGroups { get; set; } = new List<SampleGroup>();

        public PlateTemplate DefaultPlateTemplate { get; set; }
    }

    /// <summary>
    /// A plate of a session's layout, with its wells.
    /// </summary>
    public class Plate : Entity
    {
        public int PlateNumber { get; set; }

        public string Name { get; set; }

        public List<Well> Wells { get; set; } = new List<Well>();

        public PlateTemplate PlateTemplate { get; set; }

        public Well GetWell(WellCoordinate coordinate)
        {
            return Wells.FirstOrDefault(w => w.WellLocationX == coordinate.X && w.WellLocationY == coordinate.Y);
        }
    }

    /// <summary>
    /// A well of a plate.
    /// </summary>
    public class Well : Entity
    {
        public ushort WellLocationX { get; set; }

        public ushort WellLocationY { get; set; }
    }

    /// <summary>
    /// Coordinate of a well: x is the column, y the row, both from 0.
    /// </summary>
    public struct WellCoordinate
    {
        public WellCoordinate(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }

    /// <summary>
    /// A named group of samples of a plate layout.
    /// </summary>
    public class SampleGroup : Entity
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// One measured value of a well in a step.
    /// </summary>
    public class Result : Entity
    {
        public ulong ResultIndex { get; set; }

        public int Iteration { get; set; }

        public ProtocolStep ProtocolStep { get; set; }

        public int WellPointX { get; set; }

        public int WellPointY { get; set; }

        public Well Well { get; set; }

        public int EmissionWavelength { get; set; }

        public int ExcitationWavelength { get; set; }

        public double MeasurementValue { get; set; }

        public bool Saturation { get; set; }

        public int RelativeMeasurementTime { get; set; }
    }

    /// <summary>
    /// An entry of a session's run log.
    /// </summary>
    public class ExecutionLog : Entity
    {
        public Session Session { get; set; }

        public User User { get; set; }

        public DateTime EntryTime { get; set; }

        public int Severity { get; set; }

        public int? MessageType { get; set; }

        public bool IsControlStep { get; set; }

        public Guid? StepId { get; set; }

        public string Message { get; set; }
    }
}
