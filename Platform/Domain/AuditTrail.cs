using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Brimerel.MIP.Platform.Security;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// What an audited change did.
    /// </summary>
    public enum AuditTrailActionType
    {
        Create,
        Update,
        Delete,
        Import
    }

    /// <summary>
    /// Kind of an audit record asked for.
    /// </summary>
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
            var diffs = new List<DiffProperty>();
            foreach (var property in typeof(ApplicationSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var diff = DiffProperty.Create(property.Name, property.GetValue(this), property.GetValue(changed), false);
                if (diff != null)
                {
                    diffs.Add(diff);
                }
            }

            return diffs;
        }
    }

    /// <summary>
    /// A difference between two values of a tracked entity or property.
    /// </summary>
    public class DiffProperty
    {
        /// <summary>
        /// The values that differ: path in the entity (empty for a plain value), old and new value.
        /// </summary>
        private readonly List<Tuple<string, string, string>> _changes = new List<Tuple<string, string, string>>();

        public string Name { get; set; }

        public string OldValueAsString { get; set; }

        public string ValueAsString { get; set; }

        /// <summary>
        /// Compares the public values of two entities, either of which may be null; null when nothing differs.
        /// A deep comparison also compares the values of referenced objects and collections.
        /// </summary>
        public static DiffProperty Create<T>(string name, T current, T changed, bool deep)
        {
            var oldValues = Values(current, deep);
            var newValues = Values(changed, deep);
            var diff = new DiffProperty { Name = name };
            foreach (var path in oldValues.Keys.Concat(newValues.Keys).Distinct())
            {
                string oldValue, newValue;
                oldValues.TryGetValue(path, out oldValue);
                newValues.TryGetValue(path, out newValue);
                if (oldValue != newValue)
                {
                    diff._changes.Add(Tuple.Create(path, oldValue, newValue));
                }
            }

            if (!diff._changes.Any() && (current == null) == (changed == null))
            {
                return null;
            }

            diff.OldValueAsString = current == null ? null : diff.Describe(c => c.Item2);
            diff.ValueAsString = changed == null ? null : diff.Describe(c => c.Item3);
            return diff;
        }

        /// <summary>
        /// Writes the difference into the document.
        /// </summary>
        public void ExportContent(AuditTrailXmlDocument document)
        {
            var writer = document.Writer;
            writer.WriteStartElement("Property");
            writer.WriteAttributeString("Name", Name);
            foreach (var change in _changes)
            {
                writer.WriteStartElement("Value");
                WriteAttribute(writer, "Path", change.Item1.Length == 0 ? null : change.Item1);
                WriteAttribute(writer, "Old", change.Item2);
                WriteAttribute(writer, "New", change.Item3);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// The public values of an object by their path; values marked XmlIgnore are left out.
        /// </summary>
        internal static Dictionary<string, string> Values(object value, bool deep)
        {
            var values = new Dictionary<string, string>();
            if (value != null)
            {
                AddValues(value, string.Empty, deep, values, new HashSet<object>(ReferenceEqualityComparer.Instance));
            }

            return values;
        }

        /// <summary>
        /// Writes an attribute unless its value is null.
        /// </summary>
        internal static void WriteAttribute(XmlWriter writer, string name, string value)
        {
            if (value != null)
            {
                writer.WriteAttributeString(name, value);
            }
        }

        private static void AddValues(object value, string path, bool deep, Dictionary<string, string> values, HashSet<object> open)
        {
            if (value == null)
            {
                values[path] = null;
                return;
            }

            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Guid || value is TimeSpan)
            {
                values[path] = Convert.ToString(value, CultureInfo.InvariantCulture);
                return;
            }

            if (value is DateTime)
            {
                values[path] = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
                return;
            }

            // nested objects only in a deep comparison; an object met again on its own path ends a cycle
            if ((path.Length > 0 && !deep) || !open.Add(value))
            {
                return;
            }

            var enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                var index = 0;
                foreach (var item in enumerable)
                {
                    AddValues(item, path + "[" + index++ + "]", deep, values, open);
                }
            }
            else
            {
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length == 0 && property.GetCustomAttribute<XmlIgnoreAttribute>() == null)
                    {
                        AddValues(property.GetValue(value), path.Length == 0 ? property.Name : path + "." + property.Name, deep, values, open);
                    }
                }
            }

            open.Remove(value);
        }

        private string Describe(Func<Tuple<string, string, string>, string> side)
        {
            if (_changes.Count == 1 && _changes[0].Item1.Length == 0)
            {
                return side(_changes[0]);
            }

            return string.Join("; ", _changes.Select(c => c.Item1 + "=" + side(c)));
        }
    }

    /// <summary>
    /// XML document of one audit record, naming the user and the date; its compressed (GZip) form goes into a data dump.
    /// </summary>
    public class AuditTrailXmlDocument
    {
        /// <summary>
        /// Groups that the records of settings changes are filed under.
        /// </summary>
        public enum RecordGroup
        {
            Security,
            UserInGroup,
            Group
        }

        private readonly User _user;

        private readonly DateTime _date;

        private MemoryStream _xml;

        public AuditTrailXmlDocument(User user, DateTime date)
        {
            _user = user;
            _date = date;
        }

        /// <summary>
        /// The GZip-compressed XML, set by Close.
        /// </summary>
        public byte[] XmlBytes { get; private set; }

        /// <summary>
        /// Writer of the open document.
        /// </summary>
        internal XmlWriter Writer { get; private set; }

        public void Open()
        {
            _xml = new MemoryStream();
            Writer = StartDocument(_xml, "AuditTrail", _user, _date);
        }

        public void Close()
        {
            Writer.WriteEndDocument();
            Writer.Dispose();
            using (var compressed = new MemoryStream())
            {
                using (var zip = new GZipStream(compressed, CompressionLevel.Optimal))
                {
                    zip.Write(_xml.ToArray(), 0, (int)_xml.Length);
                }

                XmlBytes = compressed.ToArray();
            }
        }

        /// <summary>
        /// Starts a document whose root element names the user and the date.
        /// </summary>
        internal static XmlWriter StartDocument(Stream stream, string root, User user, DateTime date)
        {
            var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false });
            writer.WriteStartDocument();
            writer.WriteStartElement(root);
            DiffProperty.WriteAttribute(writer, "User", user.Name);
            DiffProperty.WriteAttribute(writer, "UserFullName", user.FullName);
            DiffProperty.WriteAttribute(writer, "UserDomainName", user.DomainName);
            DiffProperty.WriteAttribute(writer, "UserSid", user.Sid);
            writer.WriteAttributeString("Date", date.ToString("o", CultureInfo.InvariantCulture));
            return writer;
        }
    }

    /// <summary>
    /// XML document of a collection of audit records, as exported: each record's values, and the
    /// content and signature of its data dump.
    /// </summary>
    public class CollectionXmlDocument
    {
        private readonly User _user;

        private readonly DateTime _date;

        private XmlWriter _writer;

        public CollectionXmlDocument(User user, DateTime date)
        {
            _user = user;
            _date = date;
        }

        /// <summary>
        /// The XML, readable from position 0 once the document is closed.
        /// </summary>
        public Stream XmlStream { get; private set; }

        public void Open()
        {
            XmlStream = new MemoryStream();
            _writer = AuditTrailXmlDocument.StartDocument(XmlStream, "AuditTrailRecords", _user, _date);
        }

        public void AddAuditTrailElement(AuditTrailLogin login)
        {
            AddElement("Login", login, null);
        }

        public void AddAuditTrailElement(AuditTrailSettings settings)
        {
            AddElement("Settings", settings, settings.DataDump);
        }

        public void AddAuditTrailElement(AuditTrailApplicationSetting setting)
        {
            AddElement("ApplicationSetting", setting, setting.DataDump);
        }

        /// <summary>
        /// Ends the document after its records.
        /// </summary>
        public void Close()
        {
            _writer.WriteEndElement();
            ForceClose();
        }

        /// <summary>
        /// Ends the document whatever is still open in it, also when it holds no record.
        /// </summary>
        public void ForceClose()
        {
            _writer.WriteEndDocument();
            _writer.Dispose();
            XmlStream.Position = 0;
        }

        private void AddElement(string name, Entity record, DataDump dataDump)
        {
            _writer.WriteStartElement(name);
            foreach (var value in DiffProperty.Values(record, false))
            {
                DiffProperty.WriteAttribute(_writer, value.Key, value.Value);
            }

            if (dataDump != null && dataDump.CompressedXml != null)
            {
                _writer.WriteStartElement("DataDump");
                DiffProperty.WriteAttribute(_writer, "Signature", dataDump.Signature == null ? null : Convert.ToBase64String(dataDump.Signature));
                using (var zip = new GZipStream(new MemoryStream(dataDump.CompressedXml), CompressionMode.Decompress))
                using (var reader = XmlReader.Create(zip, new XmlReaderSettings { IgnoreWhitespace = true }))
                {
                    reader.MoveToContent();
                    _writer.WriteNode(reader, true);
                }

                _writer.WriteEndElement();
            }

            _writer.WriteEndElement();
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

    /// <summary>
    /// Data dump of a settings audit record.
    /// </summary>
    public class AuditTrailSettingsDataDump : DataDump
    {
        public Guid AuditTrailSettingsId { get; set; }
    }

    /// <summary>
    /// Data dump of an application-setting audit record.
    /// </summary>
    public class AuditTrailApplicationSettingsDataDump : DataDump
    {
        [System.Text.Json.Serialization.JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public AuditTrailApplicationSetting AuditTrail { get; set; }
    }

    /// <summary>
    /// Audit record of a login attempt.
    /// </summary>
    public class AuditTrailLogin : Entity
    {
        public Guid UserId { get; set; }

        public string UserSid { get; set; }

        public DateTime Date { get; set; }

        public string ComputerName { get; set; }

        public bool Success { get; set; }
    }

    /// <summary>
    /// Audit record of a change of a user, group, plate template, adapter, k-factor or curve.
    /// </summary>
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
            TargetType = target.GetType().Name;
            TargetId = target.Id;
        }
    }

    /// <summary>
    /// Audit record of a change of one application setting.
    /// </summary>
    public class AuditTrailApplicationSetting : Entity
    {
        public Guid UserId { get; set; }

        public DateTime Date { get; set; }

        public string PropertyName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }

        public AuditTrailApplicationSettingsDataDump DataDump { get; set; }
    }

    /// <summary>
    /// Audit record of a change of a session.
    /// </summary>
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

    /// <summary>
    /// A user's signature of a session.
    /// </summary>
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

    /// <summary>
    /// An XML export of audit records; Success is false when it holds none.
    /// </summary>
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
            var date = DateTime.UtcNow;
            var auditXml = new AuditTrailXmlDocument(user, date);
            auditXml.Open();
            var diff = DiffProperty.Create("Session", current, changed, deep);
            if (diff != null)
            {
                diff.ExportContent(auditXml);
            }

            auditXml.Close();

            AuditTrail = new AuditTrailSession
            {
                Id = Guid.NewGuid(),
                SessionId = (current ?? changed).Id,
                UserId = user.Id,
                UserDomainName = user.DomainName,
                UserFullName = user.FullName,
                UserSid = user.Sid,
                Date = date,
                Comment = comment,
                ActionType = current == null ? AuditTrailActionType.Create : changed == null ? AuditTrailActionType.Delete : AuditTrailActionType.Update,
                DataDump = new DataDump { Id = Guid.NewGuid(), CompressedXml = auditXml.XmlBytes }
            };

            if (sign)
            {
                CryptoProvider.AddSignatures(AuditTrail.DataDump, user);
            }
        }

        public AuditTrailSession AuditTrail { get; private set; }
    }
}
