/*
 * Keeps the platform's stored state in memory as one StoreData object and mirrors it to the store
 * file. All access goes through Read and Change, which take one lock and reload the file when its
 * write time or length differs from the stamp last seen. Read then hands back JSON round-trip
 * copies, while Change rewrites the whole file and records the new stamp. The public methods are
 * small lambdas over these two, with AddNew and Replace for id-keyed lists and DefaultsOf for
 * per-user values, which it creates on demand. Instance builds a new repository whenever StorePath
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;

namespace Brimerel.MIP.Platform.FileStorage
{
    /// <summary>
    /// The platform's storage, kept in one JSON store file: read at first use and again whenever
    /// another process has changed it, written after each change. A missing file, or a part the
    /// file lacks, comes from the fresh store (FreshStore.json beside the assembly: default
    /// application settings, the predefined plate templates and one privilege per activity). Every
    /// query hands out copies, so a caller's changes reach the store only through its methods.
    /// </summary>
    public class Repository
    {
        /// <summary>
        /// Guards only the creation and swapping of the shared instance; each instance's data is
        /// guarded separately by _sync.
        /// </summary>
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// The current shared repository, replaced as soon as StorePath no longer equals its path.
        /// </summary>
        private static Repository _instance;

        /// <summary>
        /// Held for every Read and Change, so within this process a reload, a query or change, and
        /// the file write happen as one step.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Fixed at construction; a changed StorePath gives a new repository rather than moving
        /// this one.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// The in-memory store; only Load replaces it, and Change mutates it in place before
        /// writing it out.
        /// </summary>
        private StoreData _data;

        /// <summary>
        /// The file's write time and length when this process last read or wrote it.
        /// </summary>
        private (DateTime, long) _seen;

        /// <summary>
        /// Only Instance creates repositories, and loading happens at once, so a missing
        /// FreshStore.json or an unreadable store file throws from Instance.
        /// </summary>
        private Repository(string path)
        {
            _path = path;
            Load();
        }

        /// <summary>
        /// The store of the file that <see cref="StorePath"/> names.
        /// </summary>
        public static Repository Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    // Paths are compared as strings, so the same file written differently yields a
                    // new instance, which loads the file again.
                    if (_instance == null || _instance._path != StorePath)
                    {
                        _instance = new Repository(StorePath);
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Path of the store file.
        /// </summary>
        public static string StorePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "MipStore.json");

        public ApplicationSettings StoredApplicationSettings
        {
            // Each get yields a fresh copy; changing the returned settings has no effect until
            // they are passed to SaveApplicationSettings.
            get { return Read(d => d.ApplicationSettings); }
        }

        public IEnumerable<PlateTemplate> PlateTemplates
        {
            get { return Read(d => d.PlateTemplates); }
        }

        public IEnumerable<PlateAdapter> PlateAdapters
        {
            get { return Read(d => d.PlateAdapters); }
        }

        public IEnumerable<KFactor> KFactors
        {
            get { return Read(d => d.KFactors); }
        }

        public void Add(AuditTrailLogin login)
        {
            // The record is copied before it goes in, so later changes to the caller's object stay
            // out of the store.
            Change(d => d.AuditTrailLogins.Add(Copy(login)));
        }

        public void Add(AuditTrailSettings settings)
        {
            Change(d => d.AuditTrailSettings.Add(Copy(settings)));
        }

        public void Add(AuditTrailApplicationSetting setting)
        {
            Change(d => d.AuditTrailApplicationSettings.Add(Copy(setting)));
        }

        public AuditTrailLogin GetAuditTrailLogin(Guid id)
        {
            return Read(d => d.AuditTrailLogins.FirstOrDefault(a => a.Id == id));
        }

        public AuditTrailSettings GetAuditTrailSettings(Guid id)
        {
            return Read(d => d.AuditTrailSettings.FirstOrDefault(a => a.Id == id));
        }

        public AuditTrailApplicationSetting GetAuditTrailApplicationSetting(Guid id)
        {
            return Read(d => d.AuditTrailApplicationSettings.FirstOrDefault(a => a.Id == id));
        }

        /// <summary>
        /// The records of the given types, of the user and between the dates when they are given.
        /// Login records are of type Login; settings and application-setting records of type Session.
        /// </summary>
        public AuditTrailRecordModel GetAuditTrailRecords(Guid? userId, IList<AuditTrailRecordType> recordTypes, DateTime? afterDate, DateTime? beforeDate)
        {
            // A null filter matches everything; both date bounds are inclusive, so a record
            // stamped exactly at beforeDate is kept and one a tick later is not.
            Func<Guid, DateTime, bool> match = (user, date) =>
                (userId == null || user == userId) && (afterDate == null || date >= afterDate) && (beforeDate == null || date <= beforeDate);

            // Built inside Read, so all three lists come from one loaded state and are returned as
            // copies; an empty recordTypes gives three empty lists.
            return Read(d => new AuditTrailRecordModel
            {
                Logins = recordTypes.Contains(AuditTrailRecordType.Login)
                    ? d.AuditTrailLogins.Where(a => match(a.UserId, a.Date)).ToList()
                    : new List<AuditTrailLogin>(),
                Settings = recordTypes.Contains(AuditTrailRecordType.Session)
                    ? d.AuditTrailSettings.Where(a => match(a.UserId, a.Date)).ToList()
                    : new List<AuditTrailSettings>(),
                ApplicationSettings = recordTypes.Contains(AuditTrailRecordType.Session)
                    ? d.AuditTrailApplicationSettings.Where(a => match(a.UserId, a.Date)).ToList()
                    : new List<AuditTrailApplicationSetting>()
            });
        }

        public void SaveApplicationSettings(ApplicationSettings settings)
        {
            // The whole stored object is replaced rather than merged, so the stored settings
            // become exactly the argument's values.
            Change(d => d.ApplicationSettings = Copy(settings));
        }

        public IEnumerable<User> GetUsers()
        {
            return Read(d => d.Users);
        }

        /// <summary>
        /// The user; without includeKeys the private key is left out.
        /// </summary>
        public User GetUser(Guid id, bool includeKeys)
        {
            // Read returns a copy, so clearing the private key below leaves the stored key in
            // place.
            var user = Read(d => d.Users.FirstOrDefault(u => u.Id == id));
            if (user != null && !includeKeys)
            {
                user.PrivateKey = null;
            }

            return user;
        }

        public User GetUserWithLoginInfo(UserLoginInfo loginInfo)
        {
            // Only Sid is compared, and the first user with that Sid is returned.
            return Read(d => d.Users.FirstOrDefault(u => u.Sid == loginInfo.Sid));
        }

        public bool UpdateUserSecurityKeys(User user)
        {
            // Only the two key fields are written onto the stored user; all other values of the
            // argument are ignored. The file is rewritten even when no user matches and false is
            // returned.
            return Change(d =>
            {
                var stored = d.Users.FirstOrDefault(u => u.Id == user.Id);
                if (stored == null)
                {
                    return false;
                }

                stored.PublicKey = user.PublicKey;
                stored.PrivateKey = user.PrivateKey;
                return true;
            });
        }

        public UserSettings GetUserUISettings(string userSid)
        {
            // For an unknown user, DefaultsOf adds an entry during this read, so the result is
            // null. That entry reaches the file only with the next Change, and a reload drops it.
            return Read(d => DefaultsOf(d, userSid).UISettings);
        }

        public void UpdateUserUISettings(string userSid, UserSettings settings)
        {
            Change(d => DefaultsOf(d, userSid).UISettings = Copy(settings));
        }

        public IEnumerable<UserGroup> GetAllUserGroups()
        {
            return Read(d => d.UserGroups);
        }

        public UserGroup GetUserGroup(Guid id)
        {
            return Read(d => d.UserGroups.FirstOrDefault(g => g.Id == id));
        }

        /// <summary>
        /// Adds the group; false when a group of that id is stored already.
        /// </summary>
        public bool AddUserGroup(UserGroup group)
        {
            return AddNew(d => d.UserGroups, group);
        }

        public bool UpdateUserGroup(UserGroup group)
        {
            // False when no group has the id; otherwise the whole stored group is replaced by a
            // copy of the argument.
            return Replace(d => d.UserGroups, group);
        }

        public bool DeleteUserGroup(Guid id)
        {
            // RemoveAll's count makes the result true when at least one group had the id.
            return Change(d => d.UserGroups.RemoveAll(g => g.Id == id) > 0);
        }

        public IEnumerable<Privilege> GetPrivileges()
        {
            return Read(d => d.Privileges);
        }

        public void AddInstrument(Instrument instrument)
        {
            // The serial is not checked here; InstrumentExists lets callers check first, and the
            // lookups by serial use the first match.
            Change(d => d.Instruments.Add(Copy(instrument)));
        }

        public bool InstrumentExists(string serialNumber)
        {
            return Read(d => d.Instruments.Any(i => i.SerialNumber == serialNumber));
        }

        public IEnumerable<Instrument> GetAllInstruments(bool includeSnapshots)
        {
            return Read(d => d.Instruments.Where(i => includeSnapshots || !i.IsSnapshot).ToList());
        }

        public Instrument GetInstrument(string serialNumber, bool includeSnapshots)
        {
            return Read(d => d.Instruments.FirstOrDefault(i => i.SerialNumber == serialNumber && (includeSnapshots || !i.IsSnapshot)));
        }

        /// <summary>
        /// Stores the instrument's values on the stored instrument of its serial number; false when
        /// none is stored. The stored id, a name the update leaves empty and the simulator flag stay.
        /// </summary>
        public bool UpdateInstrument(Instrument instrument, bool updateAutoPrime)
        {
            return Change(d =>
            {
                // Matches on serial number whatever the snapshot flag, and replaces the first
                // stored instrument with that serial.
                var index = d.Instruments.FindIndex(i => i.SerialNumber == instrument.SerialNumber);
                if (index < 0)
                {
                    return false;
                }

                var stored = d.Instruments[index];
                var updated = Copy(instrument);
                updated.Id = stored.Id;
                updated.Name = string.IsNullOrWhiteSpace(updated.Name) ? stored.Name : updated.Name;
                // Once either side is a simulator, the stored entry stays one; an update cannot
                // clear the flag.
                updated.IsSimulator = updated.IsSimulator || stored.IsSimulator;
                d.Instruments[index] = updated;
                return true;
            });
        }

        public void RenameInstrument(string serialNumber, string newName)
        {
            // Renames every instrument with the serial. No match is not an error, though the file
            // is still rewritten.
            Change(d => d.Instruments.Where(i => i.SerialNumber == serialNumber).ToList().ForEach(i => i.Name = newName));
        }

        public void RemoveInstrument(string serialNumber)
        {
            Change(d =>
            {
                d.Instruments.RemoveAll(i => i.SerialNumber == serialNumber);
                // Dropping the lock too keeps a removed serial from staying locked.
                d.InstrumentLocks.Remove(serialNumber);
            });
        }

        public void LockInstrument(string serialNumber)
        {
            // AddOnce keeps the lock list free of duplicates, so one UnlockInstrument fully
            // releases a serial.
            Change(d => AddOnce(d.InstrumentLocks, serialNumber));
        }

        public void UnlockInstrument(string serialNumber)
        {
            Change(d => d.InstrumentLocks.Remove(serialNumber));
        }

        public bool IsLockedInstrument(string serialNumber)
        {
            return Read(d => d.InstrumentLocks.Contains(serialNumber));
        }

        public Instrument GetUserDefaultInstrument(string userSid)
        {
            // DefaultsOf runs inside the predicate and returns the same entry each time. A user
            // with no default has a null serial, which the null guard keeps from matching an
            // instrument that has no serial.
            return Read(d => d.Instruments.FirstOrDefault(i => i.SerialNumber != null && i.SerialNumber == DefaultsOf(d, userSid).DefaultInstrumentSerial));
        }

        /// <summary>
        /// Sets the user's default instrument; false when no instrument of the serial is stored.
        /// </summary>
        public bool SetUserDefaultInstrument(string userSid, string serialNumber)
        {
            return Change(d =>
            {
                // Checked before setting, so the default names an instrument that is stored at
                // that moment; removing the instrument later does not clear it.
                if (!d.Instruments.Any(i => i.SerialNumber == serialNumber))
                {
                    return false;
                }

                DefaultsOf(d, userSid).DefaultInstrumentSerial = serialNumber;
                return true;
            });
        }

        /// <summary>
        /// A stored instrument (not a snapshot) of the product.
        /// </summary>
        public Instrument GetDefaultInstrumentOfFamily(string product, bool includeSimulators)
        {
            // An unknown product gives 0, so only instruments whose type has product id 0 can
            // match.
            var productId = InstrumentIdentification.GetProductId(product);
            // The first match in stored order is returned, so which instrument counts as a
            // family's default depends on the order instruments were added.
            return Read(d => d.Instruments.FirstOrDefault(i => !i.IsSnapshot && (includeSimulators || !i.IsSimulator) &&
                                                              i.InstrumentType != null && i.InstrumentType.ProductId == productId));
        }

        /// <summary>
        /// Locks the session file; false when it is locked already.
        /// </summary>
        public bool LockSession(string path)
        {
            // Locks are keyed by the exact path string, and because they live in the store file,
            // other processes using the same file see them after their next reload.
            return Change(d => AddOnce(d.SessionLocks, path));
        }

        public void UnlockSession(string path)
        {
            Change(d => d.SessionLocks.Remove(path));
        }

        public bool IsSessionLocked(string path)
        {
            return Read(d => d.SessionLocks.Contains(path));
        }

        public IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid)
        {
            return Read(d => d.RecentSessions.Where(r => r.UserSid == userSid).ToList());
        }

        /// <summary>
        /// Pins or unpins the user's recent session; null when the user has no such recent session.
        /// </summary>
        public RecentSessionPersistClass ChangeIsPinned(string userSid, string path, bool isPinned)
        {
            return Change(d =>
            {
                // Only the calling user's entry for the path is changed; another user's entry for
                // the same path stays as it is.
                var recent = d.RecentSessions.FirstOrDefault(r => r.UserSid == userSid && r.Path == path);
                if (recent != null)
                {
                    recent.IsPinned = isPinned;
                }

                // Copied here because Change, unlike Read, returns its result uncopied; Copy of
                // null stays null.
                return Copy(recent);
            });
        }

        public PlateTemplate GetPlateTemplate(Guid id)
        {
            return Read(d => d.PlateTemplates.FirstOrDefault(t => t.Id == id));
        }

        /// <summary>
        /// The stored templates of the ids; predefined ones only with includePredefined.
        /// </summary>
        public IEnumerable<PlateTemplate> GetPlateTemplates(IEnumerable<Guid> ids, bool includePredefined, bool includeAdapters)
        {
            // Each template's id is looked up in ids, so an empty ids gives an empty list.
            return Read(d => d.PlateTemplates.Where(t => ids.Contains(t.Id) && (includePredefined || t.Type != PlateTemplateType.Predefined)).ToList());
        }

        /// <summary>
        /// Adds the template; false when a template of that id is stored already.
        /// </summary>
        public bool AddPlateTemplate(PlateTemplate template)
        {
            return AddNew(d => d.PlateTemplates, template);
        }

        public void UpdatePlateTemplate(PlateTemplate template)
        {
            // Replace's result is discarded, so an update for an unknown id changes nothing and
            // reports nothing.
            Replace(d => d.PlateTemplates, template);
        }

        public bool RemovePlateTemplate(Guid id)
        {
            return Change(d => d.PlateTemplates.RemoveAll(t => t.Id == id) > 0);
        }

        /// <summary>
        /// The user's default template, else null. Templates are not bound to an instrument type.
        /// </summary>
        public PlateTemplate GetUserDefaultPlateTemplate(string userSid, InstrumentType instrumentType)
        {
            // DefaultsOf may add an empty entry for the user during this read; instrumentType
            // plays no part in the lookup.
            return Read(d => d.PlateTemplates.FirstOrDefault(t => t.Id == DefaultsOf(d, userSid).DefaultPlateTemplateId));
        }

        /// <summary>
        /// Sets the user's default template; false when it is not stored.
        /// </summary>
        public bool SetUserDefaultPlateTemplate(string userSid, Guid templateId)
        {
            return Change(d =>
            {
                // Rejects ids that are not stored. Removing the template later leaves the id in
                // place, and GetUserDefaultPlateTemplate then returns null.
                if (!d.PlateTemplates.Any(t => t.Id == templateId))
                {
                    return false;
                }

                DefaultsOf(d, userSid).DefaultPlateTemplateId = templateId;
                return true;
            });
        }

        /// <summary>
        /// The adapter; its linked templates only with includeTemplates.
        /// </summary>
        public PlateAdapter GetPlateAdapter(Guid id, bool includeTemplates)
        {
            var adapter = Read(d => d.PlateAdapters.FirstOrDefault(a => a.Id == id));
            if (adapter != null && !includeTemplates)
            {
                // Only the copy's list is cleared; the stored links stay.
                adapter.PlateTemplates.Clear();
            }

            return adapter;
        }

        /// <summary>
        /// Links the adapter to the stored templates of the ids, and to no other.
        /// </summary>
        public void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds)
        {
            Change(d => d.PlateAdapters.Where(a => a.Id == adapterId).ToList()
                .ForEach(a => a.PlateTemplates = d.PlateTemplates.Where(t => plateTemplateIds.Contains(t.Id)).Select(Copy).ToList()));
        }

        public KFactor GetKFactor(Guid id)
        {
            return Read(d => d.KFactors.FirstOrDefault(k => k.Id == id));
        }

        public void AddKFactor(KFactor kFactor)
        {
            Change(d => d.KFactors.Add(Copy(kFactor)));
        }

        public bool UpdateKFactor(KFactor kFactor)
        {
            return Replace(d => d.KFactors, kFactor);
        }

        public void RemoveKFactor(Guid id)
        {
            Change(d => d.KFactors.RemoveAll(k => k.Id == id));
        }

        public void AddCurve(Curve curve)
        {
            Change(d => d.Curves.Add(Copy(curve)));
        }

        public Curve GetCurve(Guid id)
        {
            return Read(d => d.Curves.FirstOrDefault(c => c.Id == id));
        }

        public IEnumerable<Curve> GetCurves(Func<Curve, bool> filter, bool includeShared)
        {
            // The filter runs on the stored curves themselves; only the matching results are
            // copied.
            return Read(d => d.Curves.Where(filter).ToList());
        }

        public void RemoveCurve(Guid id)
        {
            Change(d => d.Curves.RemoveAll(c => c.Id == id));
        }

        public IEnumerable<string> GetCloudSearchStrings(string userSid)
        {
            return Read(d => DefaultsOf(d, userSid).CloudSearchStrings);
        }

        public void SetCloudSearchStrings(string userSid, IEnumerable<string> searchStrings)
        {
            // ToList keeps a list of its own rather than the caller's sequence; a null argument
            // throws inside Change before the file is written.
            Change(d => DefaultsOf(d, userSid).CloudSearchStrings = searchStrings.ToList());
        }

        public bool GetIsPredefinedCloudSearchStringsSet(string userSid)
        {
            return Read(d => DefaultsOf(d, userSid).IsPredefinedCloudSearchStringsSet);
        }

        public void SetIsPredefinedCloudSearchStringsSet(string userSid, bool isSet)
        {
            Change(d => DefaultsOf(d, userSid).IsPredefinedCloudSearchStringsSet = isSet);
        }

        private static T Copy<T>(T value)
        {
            // A JSON round trip gives a deep copy that shares no references. Only what
            // System.Text.Json serializes survives; anything it skips is left at its default in
            // the copy.
            return value == null ? value : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }

        private static bool AddOnce(List<string> list, string value)
        {
            // The result tells whether the value was added, which LockSession passes back as its
            // own result.
            if (!list.Contains(value))
            {
                list.Add(value);
                return true;
            }

            return false;
        }

        private static UserDefaults DefaultsOf(StoreData data, string userSid)
        {
            UserDefaults defaults;
            // Creating the entry on first use lets callers assign into it directly; userSid must
            // not be null, since a Dictionary rejects null keys.
            if (!data.UserDefaults.TryGetValue(userSid, out defaults))
            {
                defaults = new UserDefaults();
                data.UserDefaults[userSid] = defaults;
            }

            return defaults;
        }

        private void Load()
        {
            // The fresh store is always parsed first, so it must be present even when the store
            // file exists.
            var store = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "FreshStore.json"))).AsObject();
            if (File.Exists(_path))
            {
                // What the file holds replaces the fresh store's part of the same name.
                foreach (var part in JsonNode.Parse(File.ReadAllText(_path)).AsObject().ToList())
                {
                    // A top-level part replaces the fresh one whole and nested values are not
                    // merged, so a stored part lacking a field leaves that field at its class
                    // default. DeepClone is needed because a JsonNode can have only one parent.
                    store[part.Key] = part.Value?.DeepClone();
                }
            }

            // Parts that neither JSON holds keep StoreData's initial values.
            _data = store.Deserialize<StoreData>();
            // Stamped right after reading, so a later stamp that differs means the file was
            // written since then.
            _seen = Stamp();
        }

        private (DateTime, long) Stamp()
        {
            var file = new FileInfo(_path);
            // Length -1 marks a missing file, making it differ from any existing file, even an
            // empty one.
            return (file.LastWriteTimeUtc, file.Exists ? file.Length : -1);
        }

        /// <summary>
        /// Reads the file again when another process has changed it since this one last read or wrote it.
        /// </summary>
        private void LoadWhenChanged()
        {
            // Equality of both values is the whole test; the file's content is not compared.
            if (Stamp() != _seen)
            {
                Load();
            }
        }

        private T Read<T>(Func<StoreData, T> query)
        {
            lock (_sync)
            {
                // Reloading inside the lock keeps a concurrent Change in this process from writing
                // between the reload and the query.
                LoadWhenChanged();
                // The result is copied, so callers never hold objects of _data; a query that
                // already returns a copy is copied twice.
                return Copy(query(_data));
            }
        }

        private T Change<T>(Func<StoreData, T> change)
        {
            lock (_sync)
            {
                // Reloading first makes the change build on the file's content as it stands at
                // this moment.
                LoadWhenChanged();
                var result = change(_data);
                // GetFullPath makes a bare file name resolve to the current directory, which
                // GetDirectoryName alone would give as an empty string.
                var folder = Path.GetDirectoryName(Path.GetFullPath(_path));
                Directory.CreateDirectory(folder);
                // The whole store is written every time, even when the change did nothing or
                // returned false.
                File.WriteAllText(_path, JsonSerializer.Serialize(_data));
                // Restamped after writing, so this process's own write does not trigger a reload
                // on the next call.
                _seen = Stamp();
                return result;
            }
        }

        /// <summary>
        /// Lets void lambdas go through the same path; their result is always true and callers
        /// discard it.
        /// </summary>
        private void Change(Action<StoreData> change)
        {
            Change(d =>
            {
                change(d);
                return true;
            });
        }

        private bool AddNew<T>(Func<StoreData, List<T>> list, T entity) where T : Entity
        {
            return Change(d =>
            {
                // Checked under the same lock as the add, so two callers in this process cannot
                // both add the same id.
                if (list(d).Any(e => e.Id == entity.Id))
                {
                    return false;
                }

                list(d).Add(Copy(entity));
                return true;
            });
        }

        private bool Replace<T>(Func<StoreData, List<T>> list, T entity) where T : Entity
        {
            return Change(d =>
            {
                var index = list(d).FindIndex(e => e.Id == entity.Id);
                if (index < 0)
                {
                    return false;
                }

                // The copy takes the stored entity's index, so list order is kept.
                list(d)[index] = Copy(entity);
                return true;
            });
        }

        /// <summary>
        /// What the store file holds.
        /// </summary>
        private class StoreData
        {
            /// <summary>
            /// The initializers apply only to parts the JSON lacks; a part present with the value
            /// null sets the property to null.
            /// </summary>
            public ApplicationSettings ApplicationSettings { get; set; } = new ApplicationSettings();

            public List<User> Users { get; set; } = new List<User>();

            public List<UserGroup> UserGroups { get; set; } = new List<UserGroup>();

            public List<Privilege> Privileges { get; set; } = new List<Privilege>();

            public List<RecentSessionPersistClass> RecentSessions { get; set; } = new List<RecentSessionPersistClass>();

            public List<Instrument> Instruments { get; set; } = new List<Instrument>();

            public List<string> InstrumentLocks { get; set; } = new List<string>();

            public List<string> SessionLocks { get; set; } = new List<string>();

            public List<PlateTemplate> PlateTemplates { get; set; } = new List<PlateTemplate>();

            public List<PlateAdapter> PlateAdapters { get; set; } = new List<PlateAdapter>();

            public List<KFactor> KFactors { get; set; } = new List<KFactor>();

            public List<Curve> Curves { get; set; } = new List<Curve>();

            public List<AuditTrailLogin> AuditTrailLogins { get; set; } = new List<AuditTrailLogin>();

            public List<AuditTrailSettings> AuditTrailSettings { get; set; } = new List<AuditTrailSettings>();

            public List<AuditTrailApplicationSetting> AuditTrailApplicationSettings { get; set; } = new List<AuditTrailApplicationSetting>();

            /// <summary>
            /// Keyed by user Sid; entries appear through DefaultsOf.
            /// </summary>
            public Dictionary<string, UserDefaults> UserDefaults { get; set; } = new Dictionary<string, UserDefaults>();
        }

        /// <summary>
        /// What the store keeps per user.
        /// </summary>
        private class UserDefaults
        {
            public string DefaultInstrumentSerial { get; set; }

            public Guid DefaultPlateTemplateId { get; set; }

            /// <summary>
            /// Null until UpdateUserUISettings is called for the user, so GetUserUISettings returns
            /// null before then.
            /// </summary>
            public UserSettings UISettings { get; set; }

            public List<string> CloudSearchStrings { get; set; } = new List<string>();

            public bool IsPredefinedCloudSearchStringsSet { get; set; }
        }
    }
}
