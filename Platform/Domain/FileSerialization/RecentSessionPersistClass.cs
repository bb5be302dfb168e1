namespace Brimerel.MIP.Platform.Domain.FileSerialization
{
    /// <summary>
    /// A recent session of a user.
    /// </summary>
    public class RecentSessionPersistClass
    {
        public string UserSid { get; set; }

        public string Path { get; set; }

        public bool IsPinned { get; set; }
    }
}
