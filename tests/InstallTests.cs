/*
 * Exercises GalvevelInstaller.Install and SafePath against throwaway game folders built in the
 * temp directory. Each test copies the game files that sit beside the test assembly, picks mod
 * groups by label through Groups, and checks results by relative paths resolved with PathIn.
 * Install returns null on the first call shown and a backup folder path on a reinstall. It throws
 * IOException when it refuses or fails, and the tests require that a refusal or a failure part way
 * leaves every non-backup file unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// Both are written with forward slashes so PathIn can turn them into paths for the running
    /// platform.
    /// </summary>
    const string Mods = "mods/2.4.1.1/", Rewards = "mods/configs/galvevel/rewards.json";

    // A fresh copy of the stand-in game folder in stubs/.
    static string Game()
    {
        // A new GUID in "N" form gives each test its own folder, so tests never share files;
        // nothing deletes these folders afterwards.
        string game = Path.Combine(Path.GetTempPath(), "galvevel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(game);
        // Only the top-level files are copied, so subfolders such as mods and res_mods start out
        // missing.
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game")))
            File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
        return game;
    }

    /// <summary>
    /// Turns labels into their positions in GalvevelInstaller.Labels; a misspelled label becomes -1
    /// here instead of failing.
    /// </summary>
    static HashSet<int> Groups(params string[] labels) => new HashSet<int>(labels.Select(l => Array.IndexOf(GalvevelInstaller.Labels, l)));

    static string PathIn(string game, string relative) => Path.Combine(game, relative.Replace('/', Path.DirectorySeparatorChar));

    static void Write(string game, string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathIn(game, relative)));
        File.WriteAllText(PathIn(game, relative), text);
    }

    // Every file but the backups, with its text.
    static Dictionary<string, string> Files(string game) =>
        Directory.GetFiles(game, "*", SearchOption.AllDirectories).Where(f => !f.Contains("Galvevel-varukoopiad")).ToDictionary(f => f, File.ReadAllText);

    [Fact]
    public void InstallsSelectedModsThenReinstallRemovesDeselectedOnesWithABackup()
    {
        string game = Game();
        // Vehicle HP Bars is not chosen, so its hp module and battle.swf must stay absent while
        // the three chosen groups give five module files.
        Assert.Null(GalvevelInstaller.Install(game, true, Groups("Battle Hits", "Galvevel Clock", "Pet Gift Auto Claim")));
        foreach (string module in new[] { "hits_viewer", "hits_recorder", "clock", "reticle_size", "rewards" })
            Assert.True(File.Exists(PathIn(game, Mods + "galvevel." + module + "_1.0.wotmod")), module);
        Assert.False(File.Exists(PathIn(game, Mods + "galvevel.hp_1.0.wotmod")));
        Assert.False(File.Exists(PathIn(game, "res_mods/2.4.1.1/gui/flash/battle.swf")));
        Assert.True(File.Exists(PathIn(game, "mods/configs/galvevel/reticle_size.json")));
        // pet is true because Pet Gift Auto Claim was chosen, and clan is false because no clan
        // group was.
        Assert.Equal("{\"enabled\":true,\"pet\":true,\"clan\":false}", File.ReadAllText(PathIn(game, Rewards)));

        // Simulates a user edit that adds an extra delay key, plus an older 0.9 module that the
        // reinstall must also clear away.
        Write(game, Rewards, "{\"enabled\":false,\"pet\":true,\"clan\":false,\"delay\":5}");
        Write(game, Mods + "galvevel.aim_profile_0.9.wotmod", "legacy");
        string backup = GalvevelInstaller.Install(game, false, Groups("Battle Hits", "Clan Rewards Auto Claim (Tour of Duty)"));

        Assert.StartsWith(PathIn(game, "Galvevel-varukoopiad"), backup);
        // Each deselected module, including the 0.9 one, leaves the game folder and reappears in
        // the backup under the same relative path.
        foreach (string module in new[] { "clock_1.0", "reticle_size_1.0", "aim_profile_0.9" })
        {
            Assert.False(File.Exists(PathIn(game, Mods + "galvevel." + module + ".wotmod")), module);
            Assert.True(File.Exists(PathIn(backup, Mods + "galvevel." + module + ".wotmod")), module);
        }
        Assert.True(File.Exists(PathIn(game, Mods + "galvevel.hits_viewer_1.0.wotmod")));
        // enabled, pet and clan are rewritten from the new selection, but the unknown delay key
        // survives, so the file is merged and not replaced.
        Assert.Equal("{\"enabled\":true,\"pet\":false,\"clan\":true,\"delay\":5}", File.ReadAllText(PathIn(game, Rewards)));
    }

    [Fact]
    public void RefusesBeforeAnyChange()
    {
        // Each case spoils a fresh copy in one way. It then requires the expected text in the
        // error, identical files, and no backup folder.
        void Refused(Action<string> spoil, string message)
        {
            string game = Game();
            spoil(game);
            var before = Files(game);
            var error = Assert.Throws<IOException>(() => GalvevelInstaller.Install(game, false, Groups("Vehicle HP Bars", "Pet Gift Auto Claim")));
            Assert.Contains(message, error.Message);
            Assert.Equal(before, Files(game));
            Assert.False(Directory.Exists(PathIn(game, "Galvevel-varukoopiad")));
        }
        Refused(game => File.Delete(PathIn(game, "WorldOfTanks.exe")), "contains WorldOfTanks.exe");
        // A wrong version number and a wrong realm give the same message.
        Refused(game => Write(game, "version.xml", "<version.xml><version> v.2.4.1.0 #1</version><meta><realm>EU</realm></meta></version.xml>"), "requires WoT EU version 2.4.1.1");
        Refused(game => Write(game, "version.xml", "<version.xml><version> v.2.4.1.1 #1</version><meta><realm>NA</realm></meta></version.xml>"), "requires WoT EU version 2.4.1.1");
        Refused(game => Write(game, "res_mods/2.4.1.1/gui/flash/battle.swf", "another mod"), "Another version or mod");
        Refused(game => Write(game, Rewards, ""), "Invalid reward settings file");
    }

    [Fact]
    public void FailurePartWayRollsBackWhatWasWritten()
    {
        string game = Game();
        // This existing module must come back with its old text after the rollback.
        Write(game, Mods + "galvevel.clock_1.0.wotmod", "old clock");
        // A file where the config folder must be created fails the install after other writes.
        Write(game, "mods/configs", "not a folder");
        var before = Files(game);
        Assert.ThrowsAny<IOException>(() => GalvevelInstaller.Install(game, false, Groups("Battle Hits", "Vehicle HP Bars", "Pet Gift Auto Claim")));
        // Dictionary equality compares every path and its text, so any file created, removed or
        // changed outside the backups fails the test.
        Assert.Equal(before, Files(game));
    }

    [Fact]
    public void SafePathRefusesPathsOutsideTheGameFolderAndThroughLinks()
    {
        string game = Game();
        Assert.Throws<IOException>(() => GalvevelInstaller.SafePath(game, "../outside.txt"));
        Directory.CreateDirectory(game + "-elsewhere");
        // Runs the ln command to turn mods into a symbolic link to a sibling folder, so a path
        // under mods would land outside the game folder.
        using (var link = Process.Start("ln", "-s " + game + "-elsewhere " + PathIn(game, "mods"))) link.WaitForExit();
        var error = Assert.Throws<IOException>(() => GalvevelInstaller.SafePath(game, Mods + "galvevel.hp_1.0.wotmod"));
        Assert.Contains("file system link", error.Message);
    }
}
