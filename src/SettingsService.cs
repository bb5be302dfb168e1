using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.Domain.FileSerialization;
using  Brimerel.MIP.Platform.FileStorage;

namespace Brimerel.MIP.Platform.ApplicationServices
{
	/// <summary>
	/// This service provides methods for managing the settings of the MIP platform.
	/// This includes the application settings, users and user groups.
	/// </summary>
	public class SettingsService : BaseService, ISettingsService
	{
		/// <summary>
		/// Occurs when the <see cref="ApplicationSettings"/> have been updated
		/// </summary>
		public event EventHandler<ApplicationSettings> ApplicationSettingsUpdated;

        /// <summary>
        /// Occurs when the <see cref="KFactor"/>s have been updated
        /// </summary>
        public event EventHandler<KFactor> KFactorsUpdated;

        /// <summary>
        /// Occurs when the <see cref="Curve"/>s have been updated
        /// </summary>
        public event EventHandler<Curve> CurvesUpdated;

        protected ApplicationInformation AppInfo { get; private set; }

		/// <summary>
		/// Initializes a new instance of <see cref="SettingsService"/>.
		/// </summary>
		/// <param name="log">The application log</param>
		/// <param name="eventPublisher">The event publisher to be used for publishing events</param>
		/// <param name="authorization">The authorizationprovider</param>
		/// <param name="appInfo">Detailed information about the application</param>
		public SettingsService(ILog log, IEventPublisher eventPublisher, IAuthorization authorization, ApplicationInformation appInfo)
            : base(log, eventPublisher, authorization)
        {
            AppInfo = appInfo;

			// Only events published by another instance are re-raised here, so this instance's own
			// Save or Update calls never raise its events a second time. The handler is copied to
			// a local first so that an unsubscribe between the null check and the call cannot
			// cause a null invocation.
			var disp = EventPublisher.GetEvent<ApplicationSettingsUpdatedEvent>().Where(e => e.Sender != this).Subscribe(e =>
			{
				var sett = ApplicationSettingsUpdated;
				if (sett != null)
				{
					sett(this, e.ApplicationSettings);
				}
			});
			// The subscription is kept in Disposables so that it ends with the service rather than
			// outliving it.
			Disposables.Add(disp);
			
			// subscribe to receive changes in KFactors
			var disp2 = EventPublisher.GetEvent<KFactorsUpdatedEvent>().Where(e => e.Sender != this).Subscribe(e =>
			{
				var sett = KFactorsUpdated;
				if (sett != null)
				{
					sett(this, e.KFactor);
				}
			});
			Disposables.Add(disp2);

			var disp3 = EventPublisher.GetEvent<CurvesUpdatedEvent>().Where(e => e.Sender != this).Subscribe(e =>
			{
				var sett = CurvesUpdated;
				if (sett != null)
				{
					sett(this, e.Curve);
				}
			});

			Disposables.Add(disp3);
		}

		/// <summary>
		/// Build AuditTrailSettings entity
		/// </summary>
		public static AuditTrailSettings TrackAuditTrailSettings<T>(User user, T current, T changed, string trakingStringName, string comment)
			where T : Entity, IExtendedEntity<T>
		{
			// A null diff means current and changed do not differ; the caller then stores no audit
			// entry.
			var diff = DiffProperty.Create(trakingStringName, current, changed, true);

			if (diff == null)
			{
				return null;
			}

			// One timestamp is used for both the XML document and the entity, so the two always
			// carry the same Date.
			var currDate = DateTime.UtcNow;
			var auditXml = new AuditTrailXmlDocument(user, currDate);
			// The XML must be opened before the diff is exported and closed before XmlBytes is
			// read.
			auditXml.Open();
			diff.ExportContent(auditXml);
			auditXml.Close();
			AuditTrailActionType actionType;
			// The action is taken from which side is null: no current means Create, no changed
			// means Delete, and both present means Update.
			if (current == null)
			{
				actionType = AuditTrailActionType.Create;
			}
			else if (changed == null)
			{
				actionType = AuditTrailActionType.Delete;
			}
			else
			{
				actionType = AuditTrailActionType.Update;
			}

			var auditTrailSetting = new AuditTrailSettings
			{
					Id = Guid.NewGuid(),
					Date = currDate,
					UserId = user.Id,
					UserDomainName = user.DomainName,
					UserSid = user.Sid,
					Comment = comment,
					ActionType = actionType
			};

			// A delete has no changed entity and a create has no current one, so the target is
			// whichever side exists.
			auditTrailSetting.SetTarget(current ?? changed);

			auditTrailSetting.DataDump = new AuditTrailSettingsDataDump
			{
				Id = Guid.NewGuid(),
				AuditTrailSettingsId = auditTrailSetting.Id,
				CompressedXml = auditXml.XmlBytes
			};

			// The dump is signed only after its ids and XML are set.
			Security.CryptoProvider.AddSignatures(auditTrailSetting.DataDump, user);

			return auditTrailSetting;
		}

		/// <summary>
		/// Gets ApplicationSettings from persistent storage
		/// </summary>
		public ApplicationSettings GetApplicationSettings()
		{
			return Repository.Instance.StoredApplicationSettings;
		}

		/// <summary>
		/// Saves ApplicationSettings to persistent storage
		/// </summary>
		public void SaveApplicationSettings(ApplicationSettings appSettings)
        {
			// Audit rows are written only in Professional. Settings are saved and the event is
			// published in every version.
			if (Authorization.ApplicationVersion == ApplicationVersion.Professional)
			{
				var diff = Repository.Instance.StoredApplicationSettings.DiffForAuditTrail(appSettings);
				if (diff.Any())
				{

					// The rights check is done before any audit row is added.
					RightsAll(Activity.ChangeSettings);
					var user = Authorization.GetCurrentUser();
					var currDate = DateTime.UtcNow;
					// Each changed property gets its own audit row with its own signed XML dump.
					// All rows from one save share user and timestamp.
					foreach (var d in diff)
					{
						var aud = new AuditTrailApplicationSetting
								  {
										  Id = Guid.NewGuid(),
										  UserId = user.Id,
										  Date = currDate,
										  PropertyName = d.Name,
										  OldValue = d.OldValueAsString,
										  NewValue = d.ValueAsString,
								  };
						
						var auditXml = new AuditTrailXmlDocument(user, currDate);
						auditXml.Open();
						d.ExportContent(auditXml);
						auditXml.Close();
						aud.DataDump = new AuditTrailApplicationSettingsDataDump{AuditTrail = aud, CompressedXml = auditXml.XmlBytes};
						Security.CryptoProvider.AddSignatures(aud.DataDump, user);
						Repository.Instance.Add(aud);
					}
				}
			}
			
			// Publishing comes after the save, and other SettingsService instances re-raise it as
			// ApplicationSettingsUpdated.
			Repository.Instance.SaveApplicationSettings(appSettings);
			EventPublisher.Publish(new ApplicationSettingsUpdatedEvent
			{
				Sender = this,
				ApplicationSettings = appSettings
			});
        }

        /// <summary>
        /// Gets an enumerable collection of all users known to the application.
        /// </summary>
        public IEnumerable<User> GetUsers()
        {
            return Repository.Instance.GetUsers();
        }

		/// <summary>
		/// Gets the user level settings for a user
		/// </summary>
		/// <param name="userSid">The SID of the user</param>
		public UserSettings GetUserSettings(string userSid)
        {
			return Repository.Instance.GetUserUISettings(userSid);
        }

        /// <summary>
        /// Gets an enumerable collection of user groups
        /// </summary>
        public IEnumerable<UserGroup> GetUserGroups()
        {
            return Repository.Instance.GetAllUserGroups();
        }

		/// <summary>
		/// Gets an enumerable collection of privileges
		/// </summary>
		public IEnumerable<Privilege> GetPrivileges()
		{
			return Repository.Instance.GetPrivileges();
		}

		/// <summary>Updates security keys</summary>
		public User UpdateSecurityKeys(User user)
		{
			// The user is read before the update so the audit trail has the stored before-image. A
			// missing user and a failed update both throw the same message.
			var oldUser = Repository.Instance.GetUser(user.Id, true);

			if (oldUser == null)
			{
				throw new Exception("User not found from DB");
			}

			var userUpdated = Repository.Instance.UpdateUserSecurityKeys(user);
			if (!userUpdated)
			{
				throw new Exception("User not found from DB");
			}

			// This re-read captures the keys as stored, and the result is both audited and
			// returned.
			var newUser = Repository.Instance.GetUser(user.Id, true);
			TrackChanges(newUser, oldUser, newUser, AuditTrailXmlDocument.RecordGroup.Security.ToString(), "Security keys created");

			return newUser;

		}

		/// <summary>
		/// Updates user level settings for a user
		/// </summary>
		/// <param name="userSid">The SID of the user</param>
		/// <param name="userSettings">The user-level settings</param>
		public void UpdateUserSettings(string userSid, UserSettings userSettings)
        {
            Repository.Instance.UpdateUserUISettings(userSid, userSettings);
        }

        /// <summary>
        /// Removes a specified user group.
        /// </summary>
        public bool RemoveUserGroup(Guid id)
        {
			RightsAll(Activity.ChangeUserRights);

			// The group is loaded before deletion so the audit record holds the removed group.
			// Nothing is audited unless both the lookup and the delete succeed.
			var group = Repository.Instance.GetUserGroup(id);

			if (group == null)
			{
				// Something wrong here, group not found
				return false;
			}

			var res = Repository.Instance.DeleteUserGroup(id);
			if (!res)
			{
                // Something wrong here, we cannot remove the group from the storage
				return false;
			}

			var user = Authorization.GetCurrentUser();
			TrackChanges(user, group, null, AuditTrailXmlDocument.RecordGroup.UserInGroup.ToString(), null);

			return true;
        }

		/// <summary>
		/// Adds a new user group
		/// </summary>
		public bool AddUserGroup(UserGroup userGroup)
        {
			RightsAll(Activity.ChangeUserRights);

			// A false result from storage returns false and writes no audit entry.
			var result = Repository.Instance.AddUserGroup(userGroup);

			if (!result)
			{
				return false;
			}

			var user = Authorization.GetCurrentUser();
			TrackChanges(user, null, userGroup, AuditTrailXmlDocument.RecordGroup.Group.ToString(), null);
			return true;
		}

		/// <summary>
		/// Updates and existing user group.
		/// </summary>
		public bool UpdateUserGroup(UserGroup userGroup)
		{
			RightsAll(Activity.ChangeUserRights);

			// The stored group is the before-image for the audit. If the lookup or the update
			// fails, the method returns false without auditing.
			var oldUserGroup = Repository.Instance.GetUserGroup(userGroup.Id);
			if (oldUserGroup == null)
			{
				//  Something wrong here, userGroup not found from storage
				return false;
			}

			var groupUpdated = Repository.Instance.UpdateUserGroup(userGroup);
			if (!groupUpdated)
			{
				// Something wrong here, we cannot update userGroup to storage
				return false;
			}

			var user = Authorization.GetCurrentUser();
			TrackChanges(user, oldUserGroup, userGroup, AuditTrailXmlDocument.RecordGroup.Security.ToString(), null);
			return true;
		}

		/// <summary>
		/// Gets the default instrument for the user
		/// </summary>
		/// <param name="userSid">The Windows SID of the user</param>
		/// <returns>The instrument</returns>
		public Instrument GetDefaultInstrumentForUser(string userSid)
        {
            return Repository.Instance.GetUserDefaultInstrument(userSid);
        }

        /// <summary>
        /// Sets the default instrument for the user
        /// </summary>
        /// <param name="userSid">The Windows SID of the user</param>
        /// <param name="serialNumber">The serial number of the instrument</param>
        /// <returns>true, if the instrument was set (i.e. the instrument was found and belongs to the user, otherwise false</returns>
        public bool SetDefaultInstrumentForUser(string userSid, string serialNumber)
        {
            return Repository.Instance.SetUserDefaultInstrument(userSid, serialNumber);
        }

        /// <summary>
        /// Gets the recent sessions for the specified user
        /// </summary>
        /// <param name="userSid">The Windows SID of the user</param>
        /// <returns>Recent sessions</returns>
        public IEnumerable<RecentSessionPersistClass> GetRecentSessions(string userSid)
        {
            return Repository.Instance.GetRecentSessions(userSid);
        }

		/// <summary>
		/// Gets the search strings set up by the user
		/// </summary>
		public IEnumerable<string> GetCloudSearchStrings(string userSid)
		{
			return Repository.Instance.GetCloudSearchStrings(userSid);
		}

		public void SetCloudSearchStrings(string userSid, IEnumerable<string> searchStrings)
		{
			Repository.Instance.SetCloudSearchStrings(userSid, searchStrings);
		}

		public bool GetIsPredefinedCloudSearchStringsSet(string userSid)
		{
			return Repository.Instance.GetIsPredefinedCloudSearchStringsSet(userSid);
		}

		public void SetIsPredefinedCloudSearchStringsSet(string userSid, bool isSet)
		{
			Repository.Instance.SetIsPredefinedCloudSearchStringsSet(userSid, isSet);
		}

        /// <summary>
        /// Changes the pin setting of a recent session for the specified user
        /// </summary>
        /// <param name="userSid">The Windows SID of the user</param>
		/// <param name="sessionPath">Session path</param>
        /// <param name="isPinned">New pin setting for the session</param>
        /// <returns>The updated session</returns>
        public RecentSessionPersistClass ChangeIsPinned(string userSid, string sessionPath, bool isPinned)
        {
			return Repository.Instance.ChangeIsPinned(userSid, sessionPath, isPinned);
        }

		/// <summary>
		/// Tries to get a user with the indicated Sid (as placed on the Info object).
		/// </summary>
		/// <param name="uInfo">Desired user details with crypto stuff.</param>
		/// <returns>User as received from db. Null if not found.</returns>
		public User GetUserWithLoginInfo(UserLoginInfo uInfo)
        {
			return Repository.Instance.GetUserWithLoginInfo(uInfo);
        }

		/// <summary>
		/// Tries to set user locks to false
		/// </summary>
		public void ReleaseUserLocks(User user, string computerName)
		{
			EventPublisher.Publish(new ReleaseLocksEvent
								   {
										   Sender = this,
										   User = user,
										   ComputerName = computerName
								   });
		}

		/// <summary>
		/// Gets an enumerable collection of all plate adapters.
		/// </summary>
		public IEnumerable<PlateAdapter> GetPlateAdapters()
		{
			return Repository.Instance.PlateAdapters;
		}

		/// <summary>
		/// Links the passed list of plateTemplates to a adapter given by it's id. Old links that are not in the given list are removed.
		/// </summary>
		public void UpdateAdapterPlateTemplateLinks(Guid adapterId, IEnumerable<Guid> plateTemplateIds)
		{
			// Only Professional reads the adapter first, so the not-found exception occurs only in
			// that version.
			if (Authorization.ApplicationVersion == ApplicationVersion.Professional)
			{
				var user = Authorization.GetCurrentUser();
				var oldAdapter = Repository.Instance.GetPlateAdapter(adapterId, true);
				if (oldAdapter == null)
				{
					throw new Exception("Adapter does not exist in storage");
				}
				var linkedPlateTemplates = Repository.Instance.GetPlateTemplates(plateTemplateIds, true, false).ToList();

				// This is a second copy of the adapter, so giving it the new template list builds
				// the after-image while oldAdapter stays as stored. The audit entry is written
				// before storage is updated.
				var newAdapter = Repository.Instance.GetPlateAdapter(adapterId, true);
				newAdapter.PlateTemplates = linkedPlateTemplates;
				TrackChanges(user, oldAdapter, newAdapter, AuditTrailXmlDocument.RecordGroup.Security.ToString(), null);
			}
			Repository.Instance.UpdateAdapterPlateTemplateLinks(adapterId, plateTemplateIds);
		}

		/// <summary>
		/// Adds a plate template to the storage
		/// </summary>
		public void AddPlateTemplate(PlateTemplate plateTemplate, string auditMessage)
		{
			RightsAll(Activity.ChangeSettings);
			if (Authorization.ApplicationVersion == ApplicationVersion.Professional)
			{
				var user = Authorization.GetCurrentUser();

				// The null check and the audit apply only in Professional. The audit entry is
				// written only when the add returned true.
				if (plateTemplate == null)
				{
					throw new ArgumentNullException("plateTemplate");
				}

                var result = Repository.Instance.AddPlateTemplate(plateTemplate);

				if (result)
				{
					TrackChanges(user, null, plateTemplate, AuditTrailXmlDocument.RecordGroup.Group.ToString(),  null);
				}
			}
			else
			{
				Repository.Instance.AddPlateTemplate(plateTemplate);
			}
		}

		/// <summary>
		/// Get the platetemplate with the given id
		/// </summary>
		public PlateTemplate GetPlateTemplate(Guid templateId)
		{
			return  Repository.Instance.GetPlateTemplate(templateId);
		}

		/// <summary>
		/// Gets an enumerable collection of all plate templates.
		/// </summary>
		public IEnumerable<PlateTemplate> GetPlateTemplates()
		{
			return Repository.Instance.PlateTemplates;
		}

		/// <summary>
		/// Removes a plate template from the storage
		/// </summary>
		public bool RemovePlateTemplate(Guid templateId, string auditMessage)
		{
			RightsAll(Activity.ChangeSettings);

			bool res = false;

			if (Authorization.ApplicationVersion == ApplicationVersion.Professional)
			{
				var user = Authorization.GetCurrentUser();
				// In Professional a missing template returns false without calling remove. The
				// template is loaded first so the audit has the removed entity.
				var plateTemplate = Repository.Instance.GetPlateTemplate(templateId);

				if (plateTemplate != null)
				{
					res = Repository.Instance.RemovePlateTemplate(templateId);
					if (res)
					{
						TrackChanges(user, plateTemplate, null, AuditTrailXmlDocument.RecordGroup.UserInGroup.ToString(), null);
					}
				}
			}
			else
			{
				res = Repository.Instance.RemovePlateTemplate(templateId);
			}
			return res;
		}

		/// <summary>
		/// Sets the default platetemplate for the user.
		/// </summary>
		public bool SetDefaultPlateTemplate(string userSid, PlateTemplate template)
		{
			// A null template or a Predefined one is refused with false and never reaches storage.
			if (template == null || template.Type == PlateTemplateType.Predefined)
			{
				return false;
			}
			return Repository.Instance.SetUserDefaultPlateTemplate(userSid, template.Id);
		}

		/// <summary>
		/// Gets the preferred plate-template for the indicated user
		/// </summary>
		public PlateTemplate GetDefaultPlateTemplate(string userSid, InstrumentType instrumentType = null)
		{
			return Repository.Instance.GetUserDefaultPlateTemplate(userSid, instrumentType);
		}

		/// <summary>
		/// Updates and existing platetemplate.
		/// </summary>
		public void UpdatePlateTemplate(PlateTemplate plateTemplate)
		{
			RightsAll(Activity.ChangeSettings);
			if (Authorization.ApplicationVersion == ApplicationVersion.Professional)
			{
				var user = Authorization.GetCurrentUser();

				// In Professional an unknown template id updates nothing at all. The audit entry
				// is written before the update.
				var oldPlateTemplate = Repository.Instance.PlateTemplates.FirstOrDefault(s => s.Id == plateTemplate.Id);
				if (oldPlateTemplate != null)
				{
					TrackChanges(user, oldPlateTemplate, plateTemplate, AuditTrailXmlDocument.RecordGroup.Security.ToString(), null);
					Repository.Instance.UpdatePlateTemplate(plateTemplate);
				}
			}
			else
			{
				Repository.Instance.UpdatePlateTemplate(plateTemplate);
			}
		}

        /// <summary>
        /// Gets an enumerable collection of all instrument types configured in the configuration file.
        /// </summary>
        public IEnumerable<InstrumentType> GetInstrumentTypes()
        {
            return InstrumentIdentification.InstrumentTypes;
        }

		/// <summary>
		/// Gets an enumerable collection of all kfactors
		/// </summary>
		public IEnumerable<KFactor> GetKFactors()
		{
			return Repository.Instance.KFactors;
		}

		/// <summary>
		/// Adds a new KFactor to the storage
		/// </summary>
		public void AddKFactor(KFactor kFactor)
		{
			RightsAll(Activity.ChangeSettings);

			var user = Authorization.GetCurrentUser();

			// The current user is fetched before the null check, so a null argument still reaches
			// GetCurrentUser.
			if (kFactor == null)
			{
				throw new ArgumentNullException("kFactor");
			}

			Repository.Instance.AddKFactor(kFactor);

			TrackChanges(user, null, kFactor,
					AuditTrailXmlDocument.RecordGroup.Group.ToString(),
					null);

			PublishKFactorsEvent(kFactor);
		}

		/// <summary>
		/// Removes a KFactor from the storage
		/// </summary>
		public void RemoveKFactor(Guid id)
		{
			RightsAll(Activity.ChangeSettings);

			var user = Authorization.GetCurrentUser();

			var kFactor = Repository.Instance.KFactors.FirstOrDefault(s => s.Id == id);

			if (kFactor == null)
			{
				throw new Exception("KFactor not found from DB");
			}

			// The audit entry is written before removal, while the KFactor still exists. The event
			// carries the removed KFactor.
			TrackChanges(user, kFactor, null,
					AuditTrailXmlDocument.RecordGroup.UserInGroup.ToString(), null);

			Repository.Instance.RemoveKFactor(id);

			PublishKFactorsEvent(kFactor);
		}


		/// <summary>
		/// Updates and existing kFactor.
		/// </summary>
		public void UpdateKFactor(KFactor kFactor)
		{
			RightsAll(Activity.ChangeSettings);

			var user = Authorization.GetCurrentUser();

			var oldKFactor = Repository.Instance.GetKFactor(kFactor.Id);
			if (oldKFactor == null)
			{
				//  Something wrong here, kFactor not found from storage
				throw new Exception("KFactor not found from storage");
			}

			// The audit entry depends on the update result, but the event is published even when
			// the update returned false.
			bool res = Repository.Instance.UpdateKFactor(kFactor);
			if (res)
			{
				TrackChanges(user, oldKFactor, kFactor,
						AuditTrailXmlDocument.RecordGroup.Security.ToString(),
						null);
			}
			PublishKFactorsEvent(kFactor);
		}

		public bool IsCloudSessionsEnabled()
		{
			// Convert.ToBoolean accepts "true" or "false" in any case and maps a missing value to
			// false. Any other text throws FormatException.
			return Convert.ToBoolean(AppInfo.AppSettings["cloudSessionsEnabled"]);
		}

		public string GetCloudUrl(bool includeDataFileName = false)
		{
			var url = AppInfo.AppSettings["cloudUrl"];
			var dataFileName = AppInfo.AppSettings["dataFileName"];

			if (includeDataFileName)
			{
				// The two values are joined with no separator. For example, "base/" and "file.dat"
				// give "base/file.dat", but "base" and "file.dat" give "basefile.dat".
				return string.Format("{0}{1}", url, dataFileName);
			}

			return url;
		}

	    public Curve AddCurve(Curve curve)
	    {
			RightsAll(Activity.ChangeSettings);

			var user = Authorization.GetCurrentUser();

			Repository.Instance.AddCurve(curve);
			// The curve is re-read after the add so that the audit entry and the event carry the
			// stored version. Its description becomes the audit comment.
			var newcurve = Repository.Instance.GetCurve(curve.Id);

		    TrackChanges(user, null, newcurve,
				    AuditTrailXmlDocument.RecordGroup.Group.ToString(),
				    newcurve.Description);

		    EventPublisher.Publish(new CurvesUpdatedEvent
		    {
			    Sender = this,
				Curve = newcurve
		    });

			return newcurve;
	    }

	    public bool DeleteCurve(Guid id)
	    {
			RightsAll(Activity.ChangeSettings);
			var user = Authorization.GetCurrentUser();

			if (!CanDeleteCurve(id))
			{
				return false;
			}

		    // The curve is read before removal so the audit entry and the event still have it.
		    var curve = Repository.Instance.GetCurve(id);

		    TrackChanges(user, curve, null,
				    AuditTrailXmlDocument.RecordGroup.UserInGroup.ToString(),
				    null);

			Repository.Instance.RemoveCurve(id);

		    EventPublisher.Publish(new CurvesUpdatedEvent
		    {
			    Sender = this,
				Curve = curve
		    });

		    return true;

	    }

	    public bool CanDeleteCurve(Guid id)
	    {
			return true;
		}

	    public List<Curve> GetCurvesOfType(CurveType type)
	    {
		    return Repository.Instance.GetCurves(s => s.CurveType == type, true).ToList();
	    }

		public List<Curve> GetCompatibleCurves(MeasurementSuperTechnologyType technologyType, InstrumentType instrumentType)
		{
			// The technology type is cast to int because the stored field is compared as an int.
			return Repository.Instance.GetCurves(s => s.MeasurementTechnologyType == (int)technologyType && s.InstrumentTypeId == instrumentType.Id, true).ToList();
		}

		#region Protected/Private methods

		protected void TrackChanges<T>(User user, T current, T changed, string trakingStringName, string comment)
			where T : Entity, IExtendedEntity<T>
		{
			// Auditing is a no-op outside Professional, so callers can call this in every version.
			if (Authorization.ApplicationVersion != ApplicationVersion.Professional)
			{
				return;
			}

			var auditTrailSetting = TrackAuditTrailSettings(user, current, changed, trakingStringName, comment);
			// A null result means nothing differed, and in that case no entry is stored.
			if (auditTrailSetting != null)
			{
				Repository.Instance.Add(auditTrailSetting);
			}
		}

		private void PublishKFactorsEvent(KFactor kFactor)
		{
			EventPublisher.Publish(new KFactorsUpdatedEvent
			{
				Sender = this,
				KFactor = kFactor
			});
		}

		#endregion
	}
}
