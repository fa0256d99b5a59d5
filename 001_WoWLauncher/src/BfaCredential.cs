namespace WoWLauncher
{
    /// <summary>
    /// Cuenta elegida para lanzar el cliente. The store builds it through the constructor, whose
    /// parameter names it matches by "mail", "pass" and the bool.
    /// </summary>
    internal sealed record BfaCredential(string? Email, string? Password, bool AutoLogin);
}
