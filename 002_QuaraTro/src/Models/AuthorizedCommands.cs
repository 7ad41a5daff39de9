namespace QuaraTro.Models
{
    /// <summary>
    /// The licensing service's reply to a sign-in.
    /// </summary>
    public class AuthorizedCommands
    {
        public string AuthToken { get; set; }
        public bool ProjectSetup { get; set; }
        public bool FindReplace { get; set; }
    }
}
