using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// The platform's storage, kept in one store file.
    /// </summary>
    public class Repository
    {
        public static Repository Instance
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Path of the store file.
        /// </summary>
        public static string StorePath { get; set; }

        public ApplicationSettings StoredApplicationSettings
        {
            get { throw new NotImplementedException(); }
        }

        public IEnumerable<PlateTemplate> PlateTemplates
        {
            get { throw new NotImplementedException(); }
        }

        public IEnumerable<PlateAdapter> PlateAdapters
        {
            get { throw new NotImplementedException(); }
        }

        public IEnumerable<KFactor> KFactors
        {
            get { throw new NotImplementedException(); }
        }

        public void Add(AuditTrailLogin login)
        {
            throw new NotImplementedException();
        }

        public void Add(AuditTrailSettings settings)
        {
            throw new NotImplementedException();
        }

        public void Add(AuditTrailApplicationSetting setting)
        {
            throw new NotImplementedException();
        }

        public AuditTrailLogin GetAuditTrailLogin(Guid id)
        {
            throw new NotImplementedException();
        }

        public AuditTrailSettings GetAuditTrailSettings(Guid id)
        {
            throw new NotImplementedException();
        }

        public AuditTrailApplicationSetting GetAuditTrailApplicationSetting(Guid id)
        {
            throw new NotImplementedException();
        }

        public AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
        {
            throw new NotImplementedException();
        }

        public void SaveApplicationSettings(ApplicationSettings settings)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<User> GetUsers()
        {
            throw new NotImplementedException();
        }

        public User GetUser(Guid id, bool includeKeys)
        {
            throw new NotImplementedException();
        }

        public User GetUserWithLoginInfo(UserLoginInfo loginInfo)
        {
            throw new NotImplementedException();
        }

        public bool UpdateUserSecurityKeys(User user)
        {
            throw new NotImplementedException();
        }

        public UserSettings GetUserUISettings(string userSid)
        {
            throw new NotImplementedException();
        }

        public void UpdateUserUISettings(string userSid, UserSettings settings)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UserGroup> GetAllUserGroups()
        {
            throw new NotImplementedException();
        }

        public UserGroup GetUserGroup(Guid id)
        {
            throw new NotImplementedException();
        }

        public bool AddUserGroup(UserGroup group)
        {
            throw new NotImplementedException();
        }

        public bool UpdateUserGroup(UserGroup group)
        {
            throw new NotImplementedException();
        }

        public bool DeleteUserGroup(Guid id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Privilege> GetPrivileges()
        {
            throw new NotImplementedException();
        }

        public void AddInstrument(Instrument instrument)
        {
            throw new NotImplementedException();
        }

        public bool InstrumentExists(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Instrument> GetAllInstruments(bool includeSnapshots)
        {
            throw new NotImplementedException();
        }

        public Instrument GetInstrument(string serialNumber, bool includeSnapshots)
        {
            throw new NotImplementedException();
        }

        public bool UpdateInstrument(Instrument instrument, bool updateAutoPrime)
        {
            throw new NotImplementedException();
        }

        public void RenameInstrument(string serialNumber, string newName)
        {
            throw new NotImplementedException();
        }

        public void RemoveInstrument(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public void LockInstrument(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public void UnlockInstrument(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public bool IsLockedInstrument(string serialNumber)
        {
            throw new NotImplementedException();
        }

        public Instrument GetUserDefaultInstrument(string userSid)
        {
            throw new NotImplementedException();
        }

        public bool SetUserDefaultInstrument(string userSid, string serialNumber)
        {
            throw new NotImplementedException();
        }

        public Instrument GetDefaultInstrumentOfFamily(string product, bool includeSimulators)
        {
            throw new NotImplementedException();
        }

        public void LockSession(string path)
        {
            throw new NotImplementedException();
        }

        public void UnlockSession(string path)
        {
            throw new NotImplementedException();
        }

        public bool IsSessionLocked(string path)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid)
        {
            throw new NotImplementedException();
        }

        public RecentSessionPersistClass ChangeIsPinned(string userSid, string path, bool isPinned)
        {
            throw new NotImplementedException();
        }

        public PlateTemplate GetPlateTemplate(Guid id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<PlateTemplate> GetPlateTemplates(IEnumerable<Guid> ids, bool includePredefined, bool includeDeleted)
        {
            throw new NotImplementedException();
        }

        public bool AddPlateTemplate(PlateTemplate template)
        {
            throw new NotImplementedException();
        }

        public void UpdatePlateTemplate(PlateTemplate template)
        {
            throw new NotImplementedException();
        }

        public bool RemovePlateTemplate(Guid id)
        {
            throw new NotImplementedException();
        }

        public PlateTemplate GetUserDefaultPlateTemplate(string userSid, InstrumentType instrumentType)
        {
            throw new NotImplementedException();
        }

        public bool SetUserDefaultPlateTemplate(string userSid, Guid templateId)
        {
            throw new NotImplementedException();
        }

        public PlateAdapter GetPlateAdapter(Guid id, bool includeTemplates)
        {
            throw new NotImplementedException();
        }

        public void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds)
        {
            throw new NotImplementedException();
        }

        public KFactor GetKFactor(Guid id)
        {
            throw new NotImplementedException();
        }

        public void AddKFactor(KFactor kFactor)
        {
            throw new NotImplementedException();
        }

        public bool UpdateKFactor(KFactor kFactor)
        {
            throw new NotImplementedException();
        }

        public void RemoveKFactor(Guid id)
        {
            throw new NotImplementedException();
        }

        public void AddCurve(Curve curve)
        {
            throw new NotImplementedException();
        }

        public Curve GetCurve(Guid id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Curve> GetCurves(Func<Curve, bool> filter, bool includeShared)
        {
            throw new NotImplementedException();
        }

        public void RemoveCurve(Guid id)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<string> GetCloudSearchStrings(string userSid)
        {
            throw new NotImplementedException();
        }

        public void SetCloudSearchStrings(string userSid, IEnumerable<string> searchStrings)
        {
            throw new NotImplementedException();
        }

        public bool GetIsPredefinedCloudSearchStringsSet(string userSid)
        {
            throw new NotImplementedException();
        }

        public void SetIsPredefinedCloudSearchStringsSet(string userSid, bool isSet)
        {
            throw new NotImplementedException();
        }
    }
}
