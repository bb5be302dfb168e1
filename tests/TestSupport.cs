/*
 * Test support shared by the service tests. ListLog keeps the lines that are logged, and TestStore
 * writes a fresh JSON store file and points the static Repository.StorePath at it. That path is
 * process-wide, so the assembly attribute turns off parallel test runs that would otherwise share
 * one store. A TestStore must be built before any services or Repository calls in a test, and its
 * User, Authorization, Publisher and Log are handed to the services it backs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Platform.FileStorage;
using Brimerel.MIP.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MIP.Tests
{
    /// <summary>
    /// A log that keeps what is written.
    /// </summary>
    public class ListLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        public void Write(LogLevel level, string message, Exception exception = null)
        {
            // Locked because List is not thread-safe and writes can come from concurrent tasks, as
            // in the session lock race.
            lock (Lines)
            {
                Lines.Add(level + ": " + message + (exception == null ? string.Empty : " " + exception.Message));
            }
        }
    }

    /// <summary>
    /// A store file of the test's own, with a signed-in user as the platform's sign-in leaves it.
    /// </summary>
    public class TestStore
    {
        /// <summary>
        /// Points the Repository at a new store file holding a user with keys, a group that gives
        /// the user the rights, and the other parts given for the user.
        /// </summary>
        public TestStore(ApplicationVersion version = ApplicationVersion.Professional, params Activity[] rights)
            : this(version, null, rights)
        {
        }

        /// <summary>
        /// Parts are applied after Users and UserGroups, so a part with either key replaces that
        /// entry; a null parts function adds nothing.
        /// </summary>
        public TestStore(ApplicationVersion version, Func<User, Dictionary<string, object>> parts, params Activity[] rights)
        {
            User = NewUser("tester");
            var group = new UserGroup
            {
                Id = Guid.NewGuid(),
                Name = "Testers",
                UserSids = new List<string> { User.Sid },
                Privileges = rights.Select(a => new Privilege { Id = Guid.NewGuid(), Activity = a }).ToList()
            };
            var content = new Dictionary<string, object> { { "Users", new[] { User } }, { "UserGroups", new[] { group } } };
            foreach (var part in parts == null ? new Dictionary<string, object>() : parts(User))
            {
                content[part.Key] = part.Value;
            }

            // A new file name for each store under a shared temp folder, so no test reads another
            // test's data.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mip-tests", Guid.NewGuid() + ".json");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, JsonSerializer.Serialize(content));
            // Sets the process-wide path, so the store built most recently is the one the
            // Repository is pointed at.
            Repository.StorePath = Path;
            Authorization = new SignedInAuthorization(User, version);
        }

        public string Path { get; }

        public User User { get; }

        public SignedInAuthorization Authorization { get; }

        public EventPublisher Publisher { get; } = new EventPublisher();

        public ListLog Log { get; } = new ListLog();

        /// <summary>
        /// Makes a user with a new 2048-bit RSA key pair, stored as base64 SubjectPublicKeyInfo and
        /// PKCS#8. The Sid is a fixed prefix plus the first eight hex digits of a new Guid.
        /// </summary>
        public static User NewUser(string name)
        {
            using (var rsa = RSA.Create(2048))
            {
                return new User
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    Sid = "S-1-5-21-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    DomainName = "LAB\\" + name,
                    FullName = name + " Tester",
                    PublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
                    PrivateKey = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey())
                };
            }
        }
    }
}
