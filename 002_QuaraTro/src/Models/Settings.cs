using LiteDB;

namespace QuaraTro.Models
{
    /// <summary>
    /// The licence record. Only the first one in the licence database is read; a new one grants
    /// nothing.
    /// </summary>
    public class Settings
    {
        [BsonId]
        public ObjectId SettingsId { get; set; }
        public string Email { get; set; }
        public string AuthToken { get; set; }
        public bool ProjectSetupAuthorized { get; set; }
        public bool FindReplaceAuthorized { get; set; }
    }
}
