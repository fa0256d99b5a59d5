/*
 * Runs CyberexBfaRuntime against fresh temporary folders. The tests cover the install state
 * reported for a chosen folder, the rewrite of WTF/Config.wtf when the executable is detected, the
 * order in which executable paths are searched, and detection again after the folder changes. The
 * saved folder setting is shared between tests, so the first test deletes it before checking that
 * none is selected.
 */
using System.Text;

namespace WoWLauncher.Tests;

public class GameFolderTests
{
    [Fact]
    public void ChoosingAFolderReportsItsInstallState()
    {
        // The stored folder file sits under LocalApplicationData, which TestSetup redirects;
        // deleting it resets the state left by any earlier test.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex", "CATA_GAME_FOLDER.txt"));
        Assert.False(CyberexBfaRuntime.GetGameState().HasSelectedFolder);

        string folder = TestSetup.NewFolder();
        CyberexBfaRuntime.SaveSelectedFolder(folder);
        var empty = CyberexBfaRuntime.GetGameState();
        Assert.True(empty.HasSelectedFolder);
        // A new empty folder counts as selected, empty and not installed.
        Assert.True(empty.IsEmptyFolder);
        Assert.False(empty.IsInstalled);

        // The same saved folder reports installed after Wow.exe, Data and WTF appear, so
        // GetGameState checks the disk on each call.
        File.WriteAllText(Path.Combine(folder, "Wow.exe"), "");
        Directory.CreateDirectory(Path.Combine(folder, "Data"));
        Directory.CreateDirectory(Path.Combine(folder, "WTF"));
        var installed = CyberexBfaRuntime.GetGameState();
        Assert.Equal(folder, installed.Folder);
        Assert.Equal(Path.Combine(folder, "Wow.exe"), installed.Exe);
        Assert.False(installed.IsEmptyFolder);
        Assert.True(installed.IsInstalled);
    }

    [Fact]
    public void DetectingTheExeRewritesConfigWithTheForcedKeysOnce()
    {
        string folder = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(folder, "Wow.exe"), "");
        Directory.CreateDirectory(Path.Combine(folder, "WTF"));
        string config = Path.Combine(folder, "WTF", "Config.wtf");
        // The file mixes keys to be replaced (realmlist, gxWindow written indented and in another
        // case), one to drop (portal) and two to keep.
        File.WriteAllLines(config, new[]
        {
            "SET realmlist \"old.example\"",
            "SET portal \"eu\"",
            "SET gxWindowSize \"1024x768\"",
            "  set GXWINDOW \"0\"",
            "SET accountName \"player\"",
        });

        CyberexBfaRuntime.RefreshDetectedExe(folder);
        // The second call checks that detecting again adds no second copy of any forced key.
        CyberexBfaRuntime.RefreshDetectedExe(folder);

        string[] lines = File.ReadAllLines(config, Encoding.ASCII);
        Assert.Single(lines, l => l.StartsWith("SET realmlist ", StringComparison.Ordinal));
        Assert.Contains("SET realmlist \"logon.game-portal.example\"", lines);
        // The indented lowercase "set GXWINDOW" line is replaced, so matching ignores case and
        // leading spaces.
        Assert.Single(lines, l => l.TrimStart().StartsWith("SET gxWindow ", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("SET gxWindow \"1\"", lines);
        Assert.Contains("SET gxMaximize \"0\"", lines);
        Assert.Contains("SET graphicsOutlineMode \"0\"", lines);
        Assert.Contains("SET playIntroMovie \"4\"", lines);
        // The portal line is removed, not rewritten.
        Assert.DoesNotContain(lines, l => l.Contains("portal \""));
        // gxWindowSize survives even though its name begins with gxWindow.
        Assert.Contains("SET gxWindowSize \"1024x768\"", lines);
        Assert.Contains("SET accountName \"player\"", lines);
    }

    [Fact]
    public void ExeNamesAreTriedInListOrderBeforeTheWowFallback()
    {
        string folder = TestSetup.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "_retail_"));
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.WriteAllText(Path.Combine(folder, "bin", "MyWowClient.exe"), "");
        // With _retail_ empty and no listed name present, the fallback finds bin/MyWowClient.exe.
        Assert.Equal(Path.Combine(folder, "bin", "MyWowClient.exe"), CyberexBfaRuntime.FindWowExecutable(folder));

        File.WriteAllText(Path.Combine(folder, "Wow-64.exe"), "");
        File.WriteAllText(Path.Combine(folder, "_retail_", "Wow.exe"), "");
        // _retail_/Wow.exe wins over a root Wow-64.exe, so it comes earlier in the search order.
        Assert.Equal(Path.Combine(folder, "_retail_", "Wow.exe"), CyberexBfaRuntime.FindWowExecutable(folder));
    }

    [Fact]
    public void ASavedExeFromAnotherFolderIsDetectedAgain()
    {
        string first = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(first, "Wow.exe"), "");
        CyberexBfaRuntime.SaveSelectedFolder(first);
        CyberexBfaRuntime.RefreshDetectedExe(first);

        string second = TestSetup.NewFolder();
        File.WriteAllText(Path.Combine(second, "Wow-64.exe"), "");
        CyberexBfaRuntime.SaveSelectedFolder(second);
        // Saving the second folder alone, with no RefreshDetectedExe call, is enough for
        // GetGameState to report its Wow-64.exe rather than the first folder's exe.
        Assert.Equal(Path.Combine(second, "Wow-64.exe"), CyberexBfaRuntime.GetGameState().Exe);
    }
}
