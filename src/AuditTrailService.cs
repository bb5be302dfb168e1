using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.ApplicationServices
{
    /// <summary>
    /// Audit Trail Service
    /// </summary>
    public class AuditTrailService : BaseService, IAuditTrailService
    {
        /// <summary>
        /// Constructs a new AuditTrailService object.
        /// </summary>
        /// <param name="log">logging service to use</param>
        /// <param name="eventPublisher">event publisher to use</param>
        /// <param name="authorization">authorization service to use</param>
        public AuditTrailService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization)
            : base(log, eventPublisher, authorization)
        {
        }

        /// <summary>
        /// Adds a login audit to storage
        /// </summary>
        /// <param name="auditTrailLogin">login to add</param>
        public void AddLoginAudit(AuditTrailLogin auditTrailLogin)
        {
            if (auditTrailLogin == null)
            {
                throw new ArgumentNullException(nameof(auditTrailLogin));
            }

            Repository.Instance.Add(auditTrailLogin);
        }

        /// <summary>
        /// Get stored records
        /// </summary>
        /// <param name="userId">User, can be null</param>
        /// <param name="recordTypes">Types to be fetched from db</param>
        /// <param name="afterDate">After date, can be null</param>
        /// <param name="beforeDate">Before date, can be null</param>
        /// <returns>Audit trail record model</returns>
        public AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
        {
            // Calling with no activities checks the current user against an empty set of required
            // rights.
            RightsAll();

            return Repository.Instance.GetAuditTrailRecords(userId, recordTypes, afterDate, beforeDate);
        }

        /// <summary>
        /// Returns a CollectionXmlBase from audit trail records
        /// </summary>
        /// <param name="records">Audit trail records</param>
        /// <returns>Xml record model</returns>
        public XmlRecordModel GetXmlStringFromAuditTrailRecords(IDictionary<Guid, AuditTrailRecordType> records)
        {
            // The rights check runs before the null check, so an unauthorized caller gets a
            // SecurityException even for null input.
            RightsAll();

            if (records == null)
            {
                throw new ArgumentNullException();
            }

            var ret = new CollectionXmlDocument(Authorization.GetCurrentUser(), DateTime.UtcNow);

            // The document is opened before any element is added and must be closed by Close or
            // ForceClose below.
            ret.Open();

            // Set once any record is written; it picks the closing mode and becomes the Success
            // flag of the result.
            var recordAdded = false;

            foreach (var record in records)
            {
                switch (record.Value)
                {
                    case AuditTrailRecordType.Login :
                        // Ids that resolve to no stored record are skipped silently rather than
                        // failing the export.
                        var login = Repository.Instance.GetAuditTrailLogin(record.Key);

                        if (login != null)
                        {
                            ret.AddAuditTrailElement(login);

                            recordAdded = true;
                        }

                        break;

                    case AuditTrailRecordType.Session :
                        // A Session-typed id is tried first as session settings, then as
                        // application settings, so both kinds share this record type.
                        var session = Repository.Instance.GetAuditTrailSettings(record.Key);

                        if (session != null)
                        {
                            ret.AddAuditTrailElement(session);

                            recordAdded = true;
                        }
                        else
                        {
                            var settings = Repository.Instance.GetAuditTrailApplicationSetting(record.Key);
                            if (settings != null)
                            {
                                ret.AddAuditTrailElement(settings);

                                recordAdded = true;
                            }
                        }

                        break;
                }
            }

            // An empty export, from an empty dictionary or all ids missing, ends with ForceClose
            // and Success false.
            if (recordAdded)
            {
                ret.Close();
            }
            else
            {
                ret.ForceClose();
            }

            return new XmlRecordModel
            {
                RecordStream = ret.XmlStream,
                Success = recordAdded
            };
        }
    }
}
