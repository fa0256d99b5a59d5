namespace WoWLauncher
{
    /// <summary>
    /// Cuenta elegida para lanzar el cliente. The store builds it through this constructor, whose
    /// parameters it matches by name: "mail" (or "user"/"login") takes the email, "pass" the
    /// password, and the bool the auto-login flag, so the bool's name must hold none of those.
    /// </summary>
    internal sealed class BfaCredential
    {
        public BfaCredential(string? email, string? password, bool auto)
        {
            Email = email;
            Password = password;
            AutoLogin = auto;
        }

        public string? Email { get; }
        public string? Password { get; }
        public bool AutoLogin { get; }
    }
}
