using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Kind of an export file to import.
    /// </summary>
    public enum ImportFileType
    {
        Native,
        SkanItCloud,
        GoExport,
        SkyIpExport,
        SkyUsbExport
    }

    /// <summary>
    /// A session that an export file offers for import.
    /// </summary>
    public class ImportItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public short ProductId { get; set; }

        public string InstrumentType { get; set; }

        public string Type { get; set; }

        public bool CanImport { get; set; }

        public bool Validated { get; set; }

        public bool IsLegacy { get; set; }

        public string FilePath { get; set; }

        [XmlIgnore]
        public Encoding Encoding { get; set; }
    }

    /// <summary>
    /// A signature of an export's content, with the public key that verifies it.
    /// </summary>
    public class ExportSignature
    {
        public string PublicKey { get; set; }

        public byte[] Signature { get; set; }
    }

    /// <summary>
    /// Header of the legacy native export.
    /// </summary>
    public class ExportFileInfo
    {
        public int FileVersionMajor { get; set; }

        public int FileVersionMinor { get; set; }

        public List<ExportSignature> Signatures { get; set; }

        public List<User> Users { get; set; }
    }

    /// <summary>
    /// Header (h0) of the current native export.
    /// </summary>
    public class ExportFileInfoNew : ExportFileInfo
    {
        public List<ImportItem> ImportItems { get; set; }

        /// <summary>
        /// RIPEMD-160 hash of the content files' hashes.
        /// </summary>
        public string HashString { get; set; }
    }

    /// <summary>
    /// What the export content reader found.
    /// </summary>
    public interface ISessionsRoot
    {
        IEnumerable<Session> Sessions { get; }

        IEnumerable<AuditTrailSession> AuditTrailSessions { get; }

        IEnumerable<SessionSignature> SessionSignatures { get; }

        IEnumerable<User> Users { get; }
    }

    /// <summary>
    /// Reads the content of a native export.
    /// </summary>
    public interface IXmlProvider
    {
        IEnumerable<ImportItem> GetImportItems(Stream stream);

        ISessionsRoot GetImportedSessions(List<ImportItem> items, Stream stream, IDomainTypeCatalog catalog);

        ISessionsRoot GetImportedSessionsNew(List<ImportItem> items, string path, IDomainTypeCatalog catalog);
    }

    /// <summary>
    /// Creates the providers that imports use, such as the IXmlProvider.
    /// </summary>
    public interface IReportingProviderCreator
    {
        T Create<T>();
    }

    /// <summary>
    /// A plug-in's container of services.
    /// </summary>
    public interface IContainer : IDisposable
    {
        T GetExportedValue<T>();
    }

    /// <summary>
    /// Creates the service container of a product's plug-in.
    /// </summary>
    public interface IContainerCreator
    {
        IEnumerable<string> SupportedProductIds { get; }

        IContainer Create(string product);
    }
}
