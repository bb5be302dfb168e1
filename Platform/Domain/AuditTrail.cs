using System;
using System.Collections.Generic;
using System.IO;

namespace Brimerel.MIP.Platform.Domain
{
    public enum AuditTrailActionType
    {
        Create,
        Update,
        Delete,
        Import
    }

    public enum AuditTrailRecordType
    {
        Login,
        Session
    }

    /// <summary>
    /// Application settings of the platform.
    /// </summary>
    public class ApplicationSettings : Entity, IExtendedEntity<ApplicationSettings>
    {
        public bool CheckPlateBeforeExecution { get; set; }

        public bool LeavePlateInAfterExecution { get; set; }

        /// <summary>
        /// One difference per property that the changed settings hold otherwise.
        /// </summary>
        public IEnumerable<DiffProperty> DiffForAuditTrail(ApplicationSettings changed)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// A difference between two values of a tracked entity or property.
    /// </summary>
    public class DiffProperty
    {
        public string Name { get; set; }

        public string OldValueAsString { get; set; }

        public string ValueAsString { get; set; }

        /// <summary>
        /// Compares the public values of two entities, either of which may be null; null when nothing differs.
        /// </summary>
        public static DiffProperty Create<T>(string name, T current, T changed, bool deep)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the difference into the document.
        /// </summary>
        public void ExportContent(AuditTrailXmlDocument document)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// XML document of one audit record; its compressed form goes into a data dump.
    /// </summary>
    public class AuditTrailXmlDocument
    {
        public enum RecordGroup
        {
            Security,
            UserInGroup,
            Group
        }

        public AuditTrailXmlDocument(User user, DateTime date)
        {
            throw new NotImplementedException();
        }

        public byte[] XmlBytes { get; private set; }

        public void Open()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// XML document of a collection of audit records, as exported.
    /// </summary>
    public class CollectionXmlDocument
    {
        public CollectionXmlDocument(User user, DateTime date)
        {
            throw new NotImplementedException();
        }

        public Stream XmlStream { get; private set; }

        public void Open()
        {
            throw new NotImplementedException();
        }

        public void AddAuditTrailElement(AuditTrailLogin login)
        {
            throw new NotImplementedException();
        }

        public void AddAuditTrailElement(AuditTrailSettings settings)
        {
            throw new NotImplementedException();
        }

        public void AddAuditTrailElement(AuditTrailApplicationSetting setting)
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        public void ForceClose()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Signed compressed XML of an audit record.
    /// </summary>
    public class DataDump : Entity
    {
        public byte[] CompressedXml { get; set; }

        public byte[] Signature { get; set; }
    }

    public class AuditTrailSettingsDataDump : DataDump
    {
        public Guid AuditTrailSettingsId { get; set; }
    }

    public class AuditTrailApplicationSettingsDataDump : DataDump
    {
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public AuditTrailApplicationSetting AuditTrail { get; set; }
    }

    public class AuditTrailLogin : Entity
    {
        public Guid UserId { get; set; }

        public string UserSid { get; set; }

        public DateTime Date { get; set; }

        public string ComputerName { get; set; }

        public bool Success { get; set; }
    }

    public class AuditTrailSettings : Entity
    {
        public Guid UserId { get; set; }

        public string UserDomainName { get; set; }

        public string UserSid { get; set; }

        public DateTime Date { get; set; }

        public string Comment { get; set; }

        public AuditTrailActionType ActionType { get; set; }

        public string TargetType { get; set; }

        public Guid TargetId { get; set; }

        public AuditTrailSettingsDataDump DataDump { get; set; }

        /// <summary>
        /// Sets the entity the record is about.
        /// </summary>
        public void SetTarget(Entity target)
        {
            throw new NotImplementedException();
        }
    }

    public class AuditTrailApplicationSetting : Entity
    {
        public Guid UserId { get; set; }

        public DateTime Date { get; set; }

        public string PropertyName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }

        public AuditTrailApplicationSettingsDataDump DataDump { get; set; }
    }

    public class AuditTrailSession : Entity
    {
        public Guid SessionId { get; set; }

        public Guid UserId { get; set; }

        public string UserDomainName { get; set; }

        public string UserFullName { get; set; }

        public string UserSid { get; set; }

        public DateTime Date { get; set; }

        public string Comment { get; set; }

        public AuditTrailActionType ActionType { get; set; }

        public DataDump DataDump { get; set; }
    }

    public class SessionSignature : Entity
    {
        public Guid SessionId { get; set; }

        public Guid UserId { get; set; }

        public string UserDomainName { get; set; }

        public DataDump DataDump { get; set; }
    }

    /// <summary>
    /// Audit records found.
    /// </summary>
    public class AuditTrailRecordModel
    {
        public List<AuditTrailLogin> Logins { get; set; } = new List<AuditTrailLogin>();

        public List<AuditTrailSettings> Settings { get; set; } = new List<AuditTrailSettings>();

        public List<AuditTrailApplicationSetting> ApplicationSettings { get; set; } = new List<AuditTrailApplicationSetting>();
    }

    public class XmlRecordModel
    {
        public Stream RecordStream { get; set; }

        public bool Success { get; set; }
    }

    /// <summary>
    /// Builds the audit record of a change of a session.
    /// </summary>
    public class SessionTracker
    {
        public SessionTracker(User user, Session current, Session changed, string comment, bool sign, bool deep)
        {
            throw new NotImplementedException();
        }

        public AuditTrailSession AuditTrail { get; private set; }
    }
}
