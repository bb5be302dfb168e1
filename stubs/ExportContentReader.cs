// Stand-in for the platform's session serializer as the native import uses it: it reads the
// offered sessions and the sessions themselves (name, state, run log, and the audit trails,
// signatures and users that DDE checks) from an export's content. The content is XML of
// ExportContent; the legacy form holds one such document after the header, the current form one
// per content file x0, x1...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Stubs
{
    /// <summary>
    /// Gives the export content reader.
    /// </summary>
    public class ExportReaderCreator : IReportingProviderCreator
    {
        /// <summary>
        /// A new reader for <see cref="IXmlProvider"/>; default for any other type.
        /// </summary>
        public T Create<T>()
        {
            return typeof(T) == typeof(IXmlProvider) ? (T)(object)new ExportContentReader() : default(T);
        }
    }

    /// <summary>
    /// Reads sessions from XML of <see cref="ExportContent"/>.
    /// </summary>
    public class ExportContentReader : IXmlProvider
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ExportContent));

        /// <summary>
        /// One item per session of the content that starts at the stream's position.
        /// </summary>
        public IEnumerable<ImportItem> GetImportItems(Stream stream)
        {
            return Read(stream).Sessions.Select(s => new ImportItem
            {
                Id = s.Id,
                Name = s.Name,
                ProductId = s.ProductId,
                InstrumentType = InstrumentIdentification.GetInstrumentName(s.ProductId),
                Type = typeof(Session).Name
            }).ToList();
        }

        /// <summary>
        /// The sessions of the items from the content that starts at the stream's position.
        /// </summary>
        public ISessionsRoot GetImportedSessions(List<ImportItem> items, Stream stream, IDomainTypeCatalog catalog)
        {
            return new SessionsRoot(Read(stream), items);
        }

        /// <summary>
        /// The sessions of the items from the content files in the folder.
        /// </summary>
        public ISessionsRoot GetImportedSessionsNew(List<ImportItem> items, string path, IDomainTypeCatalog catalog)
        {
            var content = new ExportContent();
            foreach (var file in Directory.GetFiles(path, "x*").OrderBy(f => f, StringComparer.Ordinal))
            {
                using (var stream = File.OpenRead(file))
                {
                    var part = Read(stream);
                    content.Sessions.AddRange(part.Sessions);
                    content.AuditTrailSessions.AddRange(part.AuditTrailSessions);
                    content.SessionSignatures.AddRange(part.SessionSignatures);
                    content.Users.AddRange(part.Users);
                }
            }

            return new SessionsRoot(content, items);
        }

        private static ExportContent Read(Stream stream)
        {
            return (ExportContent)Serializer.Deserialize(stream);
        }

        private class SessionsRoot : ISessionsRoot
        {
            public SessionsRoot(ExportContent content, List<ImportItem> items)
            {
                Sessions = content.Sessions.Where(s => items.Any(i => i.Id == s.Id)).Select(s => s.ToSession()).ToList();
                AuditTrailSessions = content.AuditTrailSessions;
                SessionSignatures = content.SessionSignatures;
                Users = content.Users;
            }

            public IEnumerable<Session> Sessions { get; private set; }

            public IEnumerable<AuditTrailSession> AuditTrailSessions { get; private set; }

            public IEnumerable<SessionSignature> SessionSignatures { get; private set; }

            public IEnumerable<User> Users { get; private set; }
        }
    }

    /// <summary>
    /// Content of a native export.
    /// </summary>
    public class ExportContent
    {
        public List<ExportedSession> Sessions { get; set; } = new List<ExportedSession>();

        public List<AuditTrailSession> AuditTrailSessions { get; set; } = new List<AuditTrailSession>();

        public List<SessionSignature> SessionSignatures { get; set; } = new List<SessionSignature>();

        public List<User> Users { get; set; } = new List<User>();
    }

    /// <summary>
    /// A session as the export holds it.
    /// </summary>
    public class ExportedSession
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public short ProductId { get; set; }

        public SessionState State { get; set; }

        public List<ExportedLog> ExecutionLogs { get; set; } = new List<ExportedLog>();

        /// <summary>
        /// The session with its run log; its protocol and results are empty.
        /// </summary>
        public Session ToSession()
        {
            return new Session
            {
                Id = Id,
                Name = Name,
                State = State,
                Protocol = new Protocol { Id = Guid.NewGuid() },
                Results = new List<Result>(),
                ExecutionLogs = ExecutionLogs.Select(l => new ExecutionLog { Id = Guid.NewGuid(), EntryTime = l.EntryTime, MessageType = l.MessageType, Message = l.Message }).ToList()
            };
        }
    }

    /// <summary>
    /// A run-log entry as the export holds it.
    /// </summary>
    public class ExportedLog
    {
        public DateTime EntryTime { get; set; }

        public int? MessageType { get; set; }

        public string Message { get; set; }
    }
}
