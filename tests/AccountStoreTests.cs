/*
 * Drives CyberexBfaAccountStore through its static methods, with each test relying on the order of
 * its own calls. Both tests share the store's data under the temporary app-data folder from
 * TestSetup, and each ends by removing every account it added, which leaves the store empty for
 * the other.
 */
namespace WoWLauncher.Tests;

public class AccountStoreTests
{
    [Fact]
    public void AccountsAreAddedSelectedAndRemoved()
    {
        CyberexBfaAccountStore.AddOrUpdateAndSelect("uno@example.com", "clave1", true);
        CyberexBfaAccountStore.AddOrUpdateAndSelect("dos@example.com", "clave2", false);
        // A whitespace-only email adds nothing and leaves the selection on the last account added.
        CyberexBfaAccountStore.AddOrUpdateAndSelect("   ", "clave3", true);
        Assert.Equal(new[] { "uno@example.com", "dos@example.com" }, CyberexBfaAccountStore.GetAccounts().Select(a => a.Email));
        Assert.Equal("dos@example.com", CyberexBfaAccountStore.GetSelectedEmail());

        CyberexBfaAccountStore.SelectAccount("uno@example.com");
        var credential = CyberexBfaAccountStore.GetSelectedCredential();
        Assert.NotNull(credential);
        Assert.Equal("uno@example.com", credential!.Email);
        Assert.True(credential.AutoLogin);
        // The saved password "clave1" does not come back in the credential; only an empty or null
        // value is accepted.
        Assert.True(string.IsNullOrEmpty(credential.Password));

        CyberexBfaAccountStore.RemoveAccount("uno@example.com");
        // Removing the selected account moves the selection to the one that remains.
        Assert.Equal("dos@example.com", CyberexBfaAccountStore.GetSelectedEmail());
        Assert.False(CyberexBfaAccountStore.GetSelectedCredential()!.AutoLogin);

        CyberexBfaAccountStore.RemoveAccount("dos@example.com");
        Assert.Null(CyberexBfaAccountStore.GetSelectedEmail());
        Assert.Null(CyberexBfaAccountStore.GetSelectedCredential());
    }

    [Fact]
    public void EmailsMatchIgnoringCaseAndUnknownOnesAreNotSelected()
    {
        // Trimming and case-insensitive matching make the second call update this entry, replacing
        // its stored email casing and its auto-login flag.
        CyberexBfaAccountStore.AddOrUpdateAndSelect("  Tres@Example.com ", "a", true);
        CyberexBfaAccountStore.AddOrUpdateAndSelect("tres@example.com", "b", false);
        // An unknown email leaves the current selection unchanged.
        CyberexBfaAccountStore.SelectAccount("nadie@example.com");

        var account = Assert.Single(CyberexBfaAccountStore.GetAccounts());
        Assert.Equal("tres@example.com", account.Email);
        Assert.False(account.AutoLogin);
        Assert.Equal("tres@example.com", CyberexBfaAccountStore.GetSelectedEmail());

        // Removal also matches the email ignoring case.
        CyberexBfaAccountStore.RemoveAccount("TRES@example.com");
        Assert.Empty(CyberexBfaAccountStore.GetAccounts());
    }
}
