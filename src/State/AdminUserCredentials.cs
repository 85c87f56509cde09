namespace Quavavo.Britetix.State
{
    /// <summary>Die Zugangsdaten des Administrators, wie sie die Anwendung 'support' hinterlegt.</summary>
    public sealed class AdminUserCredentials
    {
        /// <summary>
        /// Filled from registry values of the application 'support'; null unless both user and
        /// password are stored.
        /// </summary>
        public string User { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }
}
