using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Base of the stored entities.
    /// </summary>
    public abstract class Entity
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Marks an entity whose changes are tracked in the audit trail.
    /// </summary>
    public interface IExtendedEntity<T>
    {
    }

    /// <summary>
    /// A user of the platform.
    /// </summary>
    public class User : Entity, IExtendedEntity<User>
    {
        public string Name { get; set; }

        public string Sid { get; set; }

        public string DomainName { get; set; }

        public string FullName { get; set; }

        /// <summary>
        /// The user's RSA public key (SubjectPublicKeyInfo, base64).
        /// </summary>
        public string PublicKey { get; set; }

        /// <summary>
        /// The user's RSA private key (PKCS#8, base64); left out of audit records and XML exports.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string PrivateKey { get; set; }
    }

    /// <summary>
    /// A group of users and its privileges.
    /// </summary>
    public class UserGroup : Entity, IExtendedEntity<UserGroup>
    {
        public string Name { get; set; }

        /// <summary>
        /// Sids of the members.
        /// </summary>
        public List<string> UserSids { get; set; } = new List<string>();

        public List<Privilege> Privileges { get; set; } = new List<Privilege>();
    }

    /// <summary>
    /// The right to an activity.
    /// </summary>
    public class Privilege : Entity
    {
        public Activity Activity { get; set; }
    }

    /// <summary>
    /// User level settings.
    /// </summary>
    public class UserSettings
    {
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// What identifies a user who signs in.
    /// </summary>
    public class UserLoginInfo
    {
        public string Sid { get; set; }
    }

    /// <summary>
    /// A named k-factor.
    /// </summary>
    public class KFactor : Entity, IExtendedEntity<KFactor>
    {
        public string Name { get; set; }

        public double Value { get; set; }
    }

    /// <summary>
    /// Kind of a curve.
    /// </summary>
    public enum CurveType
    {
        Standard,
        Reference
    }

    /// <summary>
    /// Family of measurement technologies.
    /// </summary>
    public enum MeasurementSuperTechnologyType
    {
        Absorbance,
        Fluorescence
    }

    /// <summary>
    /// A stored curve of an instrument type.
    /// </summary>
    public class Curve : Entity, IExtendedEntity<Curve>
    {
        public string Description { get; set; }

        public CurveType CurveType { get; set; }

        public int MeasurementTechnologyType { get; set; }

        public Guid InstrumentTypeId { get; set; }
    }

    /// <summary>
    /// Whether a plate template is predefined or the user's.
    /// </summary>
    public enum PlateTemplateType
    {
        Predefined,
        UserDefined
    }

    /// <summary>
    /// The form of a plate: its wells across and down.
    /// </summary>
    public class PlateTemplate : Entity, IExtendedEntity<PlateTemplate>
    {
        public string Name { get; set; }

        public PlateTemplateType Type { get; set; }

        public int WellCountX { get; set; }

        public int WellCountY { get; set; }
    }

    /// <summary>
    /// A plate adapter and the plate templates it takes.
    /// </summary>
    public class PlateAdapter : Entity, IExtendedEntity<PlateAdapter>
    {
        public string Name { get; set; }

        public List<PlateTemplate> PlateTemplates { get; set; } = new List<PlateTemplate>();
    }
}
