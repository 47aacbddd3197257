/*
 * Runs the built launcher as a separate mono process against a GameSetup server that serves the
 * stub files, then inspects the game folder and a private temp folder once the launcher's log
 * reports completion. RunLauncher puts the launcher beside a game folder of its own and points
 * both server variables at the local server. It also points TMPDIR at the test's tmp folder, so
 * the log and any batch land where the test can find them and where Dispose removes them. The two
 * tests differ only in what updater_version.txt says and what checksum is listed for the served
 * launcher.
 */
using System.Diagnostics;
using Xunit;

namespace GardaTra.Tests;

/// <summary>
/// Self-update replaces the launcher's own exe, which inside the test host would be the host's;
/// so these run the built launcher with mono from a game folder of their own, with the temp
/// folder (diagnostic log and replacement batch) inside the test's folder too.
/// </summary>
public class SelfUpdateTests
{
    static string RunLauncher(GameSetup setup)
    {
        // StartsWith copies GardaTra.exe and any file whose name begins with it, plus every
        // System.* assembly from the test output.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
        {
            string name = Path.GetFileName(file);
            if (name.StartsWith("GardaTra.exe") || name.StartsWith("System."))
                File.Copy(file, setup.GameFile(name));
        }
        Directory.CreateDirectory(setup.GameFile("Assets"));
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets")))
            File.Copy(file, setup.GameFile(Path.Combine("Assets", Path.GetFileName(file))));
        string temp = Path.Combine(setup.Root, "tmp");
        Directory.CreateDirectory(temp);

        // The working directory is the game folder; the launcher runs with the game folder as its
        // own folder.
        var start = new ProcessStartInfo("mono", $"\"{setup.GameFile("GardaTra.exe")}\"")
        {
            UseShellExecute = false,
            WorkingDirectory = setup.Game
        };
        start.EnvironmentVariables["UPDATER_BASE_URL"] = setup.Url;
        start.EnvironmentVariables["UPDATER_FALLBACK_URL"] = setup.Url;
        // Mono's Path.GetTempPath reads TMPDIR on Unix, which is what sends the diagnostic log and
        // the replacement batch into temp.
        start.EnvironmentVariables["TMPDIR"] = temp;
        using var launcher = Process.Start(start)!;
        try
        {
            // Polls every 100 ms for up to 60 seconds until any StarfallUpdater-*.log in temp
            // contains "Update complete".
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!Directory.GetFiles(temp, "StarfallUpdater-*.log")
                .Any(log => File.ReadAllText(log).Contains("Update complete")))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The launcher did not finish.");
                Thread.Sleep(100);
            }
        }
        finally
        {
            // Runs whether or not the log appeared. WaitForExit ensures the process is gone before
            // GameSetup.Dispose deletes Root.
            launcher.Kill();
            launcher.WaitForExit();
        }
        return temp;
    }

    /// <summary>
    /// The served version is 9.9.9 and the served launcher's checksum matches its text. Though
    /// served as "Starfall Saga.exe", it must land as GardaTra.exe.new, named after the running
    /// exe, and exactly one StarfallSelfUpdate_*.bat must name the old exe, the new exe and the
    /// game folder.
    /// </summary>
    [Fact]
    public void NewerVersionDownloadsTheLauncherBesideItsExeAndWritesTheReplacementBatch()
    {
        using var setup = new GameSetup(GameSetup.STUB_SERVER);
        File.WriteAllText(Path.Combine(setup.Served, "updater_version.txt"), "9.9.9");
        setup.Serve("Starfall Saga.exe", "new launcher");

        string temp = RunLauncher(setup);

        string exe = setup.GameFile("GardaTra.exe");
        Assert.Equal("new launcher", File.ReadAllText(exe + ".new"));
        string batch = File.ReadAllText(Assert.Single(Directory.GetFiles(temp, "StarfallSelfUpdate_*.bat")));
        Assert.Contains($"set \"OLD_EXE={exe}\"", batch);
        Assert.Contains($"set \"NEW_EXE={exe}.new\"", batch);
        Assert.Contains($"set \"WORK_DIR={setup.Game}\"", batch);
    }

    /// <summary>
    /// Case one serves version 1.0.5 with a matching checksum. Case two serves 9.9.9, but the
    /// checksum is computed over "other launcher", so it does not match "new launcher". Either way
    /// no .new file or batch may appear, while the stub manifest's data/bgm.txt still shows the
    /// game update ran.
    /// </summary>
    [Theory]
    [InlineData("1.0.5", "new launcher")]
    [InlineData("9.9.9", "other launcher")]
    public void SameVersionOrAChecksumThatDiffersKeepsNoLauncherAndUpdatesTheGame(
        string version, string checksumOf)
    {
        using var setup = new GameSetup(GameSetup.STUB_SERVER);
        File.WriteAllText(Path.Combine(setup.Served, "updater_version.txt"), version);
        setup.Serve("Starfall Saga.exe", "new launcher", checksumOf);

        string temp = RunLauncher(setup);

        Assert.False(File.Exists(setup.GameFile("GardaTra.exe.new")));
        Assert.Empty(Directory.GetFiles(temp, "*.bat"));
        Assert.True(File.Exists(setup.GameFile("data/bgm.txt")));
    }
}
