using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Security
{
    /// <summary>
    /// RSA signatures of the audit data dumps and of native exports.
    /// Keys: <see cref="User.PublicKey"/> is the base64 of an RSA SubjectPublicKeyInfo (DER),
    /// <see cref="User.PrivateKey"/> the base64 of an RSA PKCS#8 private key (DER); an
    /// <see cref="ExportSignature.PublicKey"/> has the form of User.PublicKey.
    /// A signature is RSA PKCS#1 v1.5 over the SHA-256 hash of the signed bytes.
    /// </summary>
    public static class CryptoProvider
    {
        /// <summary>
        /// Signs the data dump's compressed XML with the user's private key into its Signature.
        /// </summary>
        public static void AddSignatures(DataDump dataDump, User user)
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(user.PrivateKey), out _);
                dataDump.Signature = rsa.SignData(dataDump.CompressedXml, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// The user whose public key verifies the data dump; throws when no user's key does.
        /// </summary>
        public static User VerifyDataAndSelectKeyAndUser(DataDump dataDump, IEnumerable<User> users)
        {
            var candidates = users.ToList();
            var user = candidates.FirstOrDefault(u => Verify(dataDump.CompressedXml, dataDump.Signature, u.PublicKey));
            if (user == null)
            {
                throw new CryptographicException(string.Format("The signature of data dump {0} is not valid for any of the users ({1})",
                        dataDump.Id, string.Join(", ", candidates.Select(u => u.Name))));
            }

            return user;
        }

        /// <summary>
        /// True when the export is signed and every signature verifies the exported content.
        /// </summary>
        public static bool ValidateExportedSignatures(byte[] content, List<ExportSignature> signatures)
        {
            return signatures != null && signatures.Count > 0 && signatures.All(s => Verify(content, s.Signature, s.PublicKey));
        }

        private static bool Verify(byte[] data, byte[] signature, string publicKey)
        {
            if (data == null || signature == null || string.IsNullOrEmpty(publicKey))
            {
                return false;
            }

            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
