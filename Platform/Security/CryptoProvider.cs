using System;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Security
{
    /// <summary>
    /// RSA signatures of the audit data dumps and of native exports.
    /// </summary>
    public static class CryptoProvider
    {
        /// <summary>
        /// Signs the data dump's compressed XML with the user's private key.
        /// </summary>
        public static void AddSignatures(DataDump dataDump, User user)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The user whose key verifies the data dump; throws when no user's key does.
        /// </summary>
        public static User VerifyDataAndSelectKeyAndUser(DataDump dataDump, IEnumerable<User> users)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when every signature verifies the exported content.
        /// </summary>
        public static bool ValidateExportedSignatures(byte[] content, List<ExportSignature> signatures)
        {
            throw new NotImplementedException();
        }
    }
}
