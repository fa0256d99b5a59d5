namespace WoWLauncher.Tests;

public class AccountStoreTests
{
    [Fact]
    public void AccountsAreAddedSelectedAndRemoved()
    {
        CyberexBfaAccountStoreV113.AddOrUpdateAndSelect("uno@example.com", "clave1", true);
        CyberexBfaAccountStoreV113.AddOrUpdateAndSelect("dos@example.com", "clave2", false);
        CyberexBfaAccountStoreV113.AddOrUpdateAndSelect("   ", "clave3", true);
        Assert.Equal(new[] { "uno@example.com", "dos@example.com" }, CyberexBfaAccountStoreV113.GetAccounts().Select(a => a.Email));
        Assert.Equal("dos@example.com", CyberexBfaAccountStoreV113.GetSelectedEmail());

        CyberexBfaAccountStoreV113.SelectAccount("uno@example.com");
        var credential = CyberexBfaAccountStoreV113.GetSelectedCredential();
        Assert.NotNull(credential);
        Assert.Equal("uno@example.com", credential!.Email);
        Assert.True(credential.AutoLogin);
        Assert.True(string.IsNullOrEmpty(credential.Password));

        CyberexBfaAccountStoreV113.RemoveAccount("uno@example.com");
        Assert.Equal("dos@example.com", CyberexBfaAccountStoreV113.GetSelectedEmail());
        Assert.False(CyberexBfaAccountStoreV113.GetSelectedCredential()!.AutoLogin);

        CyberexBfaAccountStoreV113.RemoveAccount("dos@example.com");
        Assert.Null(CyberexBfaAccountStoreV113.GetSelectedEmail());
        Assert.Null(CyberexBfaAccountStoreV113.GetSelectedCredential());
    }

    [Fact]
    public void EmailsMatchIgnoringCaseAndUnknownOnesAreNotSelected()
    {
        CyberexBfaAccountStoreV113.AddOrUpdateAndSelect("  Tres@Example.com ", "a", true);
        CyberexBfaAccountStoreV113.AddOrUpdateAndSelect("tres@example.com", "b", false);
        CyberexBfaAccountStoreV113.SelectAccount("nadie@example.com");

        var account = Assert.Single(CyberexBfaAccountStoreV113.GetAccounts());
        Assert.Equal("tres@example.com", account.Email);
        Assert.False(account.AutoLogin);
        Assert.Equal("tres@example.com", CyberexBfaAccountStoreV113.GetSelectedEmail());

        CyberexBfaAccountStoreV113.RemoveAccount("TRES@example.com");
        Assert.Empty(CyberexBfaAccountStoreV113.GetAccounts());
    }
}
