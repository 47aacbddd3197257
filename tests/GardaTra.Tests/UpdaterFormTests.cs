/*
 * Drives UpdaterForm in-process through reflection: private methods through Call, private fields
 * through GameSetup.Get, and clicks through GameSetup.Click. Backgrounds are compared by their
 * top-left pixel against the PNGs in the test output's Assets folder, so the tests only tell
 * themes apart if the images differ at that pixel. Update tests run against a GameSetup server and
 * pump the UI thread until the status label reads complete or failed. The list that comes back
 * holds the captions of message boxes closed along the way, so an empty list means the launcher
 * showed none.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GardaTra.Tests;

public class UpdaterFormTests
{
    /// <summary>
    /// The pixel at (0,0) serves as the image's fingerprint.
    /// </summary>
    static Color AssetColor(string file)
    {
        using var image = new Bitmap(Path.Combine(AppContext.BaseDirectory, "Assets", file));
        return image.GetPixel(0, 0);
    }

    static Color Background(UpdaterForm form) => ((Bitmap)form.BackgroundImage!).GetPixel(0, 0);

    /// <summary>
    /// If the named method is missing, GetMethod returns null and the ! lets a
    /// NullReferenceException follow rather than a clear failure.
    /// </summary>
    static object? Call(UpdaterForm form, string method, params object[] args) =>
        typeof(UpdaterForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, args);

    [Fact]
    public void OpensWithTodaysSeasonalBackgroundAndTheSelectorSwitchesIt()
    {
        // Built without GameSetup, so the form reads its Assets from the test output folder.
        using var form = new UpdaterForm();
        string today = (string)Call(form, "GetSeasonTheme", DateTime.Now)!;
        Assert.Equal(AssetColor((string)Call(form, "GetThemeFilename", today)!), Background(form));

        var selector = GameSetup.Get<ComboBox>(form, "themeSelector");
        // Picks a theme other than today's: Summer if today is Spring, otherwise Spring, so the
        // background must visibly change.
        selector.SelectedItem = today == "Spring" ? "Summer" : "Spring";
        Assert.Equal(AssetColor(today == "Spring" ? "StarfallLauncher-summer.png" : "StarfallLauncher-spring.png"), Background(form));
        // "Current Season" must bring back today's theme, not keep the last choice.
        selector.SelectedItem = "Current Season";
        Assert.Equal(AssetColor((string)Call(form, "GetThemeFilename", today)!), Background(form));
    }

    /// <summary>
    /// All dates fall in 2026. Dec 28 and Jan 20 give Winter while Jan 21 gives Default, pinning
    /// Winter's last day. Dec 1 gives Christmas, and Oct 14 gives Halloween while Oct 6 gives
    /// Autumn.
    /// </summary>
    [Theory]
    [InlineData(12, 28, "Winter")]
    [InlineData(1, 20, "Winter")]
    [InlineData(1, 21, "Default")]
    [InlineData(12, 1, "Christmas")]
    [InlineData(10, 14, "Halloween")]
    [InlineData(4, 12, "Spring")]
    [InlineData(7, 15, "Summer")]
    [InlineData(10, 6, "Autumn")]
    public void SeasonFollowsTheCalendar(int month, int day, string theme)
    {
        using var form = new UpdaterForm();
        Assert.Equal(theme, Call(form, "GetSeasonTheme", new DateTime(2026, month, day)));
    }

    [Fact]
    public void MissingSeasonalImageFallsBackToTheDefault()
    {
        // NewForm makes the game folder the form's own folder, and only the default image is
        // copied there, after construction and before ApplyTheme. The Spring image is therefore
        // absent and the default must be shown.
        using var setup = new GameSetup();
        using var form = setup.NewForm();
        Directory.CreateDirectory(setup.GameFile("Assets"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "StarfallLauncher.png"),
            setup.GameFile("Assets/StarfallLauncher.png"));
        Call(form, "ApplyTheme", "Spring");
        Assert.Equal(AssetColor("StarfallLauncher.png"), Background(form));
    }

    [Fact]
    public void UpdateDownloadsMissingAndChangedFilesKeepsCurrentOnesAndAppliesDeletions()
    {
        // "new data.grf", whose name holds a space, must arrive at data/new.grf. The stale
        // changed.txt is replaced, and old.grf is removed once data/new.grf is verified. kept.txt
        // already matches its listed checksum, so it must not be downloaded. Its served copy is
        // deleted, so a download would fail the update.
        using var setup = new GameSetup();
        setup.Serve("updater_version.txt", "1.0.5");
        setup.Serve("new data.grf", "new data"); // a name with a space
        setup.Serve("changed.txt", "fresh");
        setup.Serve("kept.txt", "current");
        File.Delete(Path.Combine(setup.Served, "kept.txt")); // a download of it would fail
        setup.Manifest("# comment", "data/new.grf|new data.grf", "changed.txt|changed.txt",
            "kept.txt|kept.txt", "#delete|old.grf|data/new.grf");
        File.WriteAllText(setup.GameFile("changed.txt"), "stale");
        File.WriteAllText(setup.GameFile("kept.txt"), "current");
        File.WriteAllText(setup.GameFile("old.grf"), "old data");

        using var form = setup.NewForm();
        Assert.Empty(GameSetup.ShowAndUpdate(form));

        Assert.Equal("Update complete.", GameSetup.Get<Label>(form, "statusLabel").Text);
        Assert.Equal("new data", File.ReadAllText(setup.GameFile("data/new.grf")));
        Assert.Equal("fresh", File.ReadAllText(setup.GameFile("changed.txt")));
        Assert.Equal("current", File.ReadAllText(setup.GameFile("kept.txt")));
        Assert.False(File.Exists(setup.GameFile("old.grf")));
        Assert.True(GameSetup.Get<Label>(form, "playButton").Enabled);
    }

    [Fact]
    public void FallbackServerServesTheStubUpdateWhenTheMainServerIsDead()
    {
        using var setup = new GameSetup(GameSetup.STUB_SERVER);
        using var form = setup.NewForm(GameSetup.DEAD_URL);
        Assert.Empty(GameSetup.ShowAndUpdate(form));

        Assert.Equal("Update complete.", GameSetup.Get<Label>(form, "statusLabel").Text);
        Assert.Equal(File.ReadAllText(Path.Combine(GameSetup.STUB_SERVER, "bgm.txt")),
            File.ReadAllText(setup.GameFile("data/bgm.txt")));
    }

    [Fact]
    public void ChecksumMismatchFailsTheUpdateAndInstallsNothing()
    {
        using var setup = new GameSetup();
        setup.Serve("updater_version.txt", "1.0.5");
        // The file is served as "tampered" but listed with the MD5 of "genuine", so the downloaded
        // file never matches.
        setup.Serve("client.grf", "tampered", checksumOf: "genuine");
        setup.Manifest("client.grf|client.grf");

        using var form = setup.NewForm();
        // Exactly one message box is shown for the failure.
        Assert.Single(GameSetup.ShowAndUpdate(form));

        Assert.Equal("Update failed.", GameSetup.Get<Label>(form, "statusLabel").Text);
        Assert.Equal("Checksum verification failed for client.grf", GameSetup.Get<Label>(form, "fileLabel").Text);
        // The game folder stays completely empty.
        Assert.Empty(Directory.GetFiles(setup.Game));
        Assert.False(GameSetup.Get<Label>(form, "playButton").Enabled);
    }

    /// <summary>
    /// PumpUntil with done returning true at once still catches the box: the box is modal and opens
    /// inside Click. The 100 ms timer keeps firing in the box's message loop and closes it before
    /// start returns.
    /// </summary>
    [Fact]
    public void PlayStartsTheGameFromTheGameFolderAndCloses()
    {
        using var setup = new GameSetup(GameSetup.STUB_SERVER);
        using var form = setup.NewForm();
        GameSetup.ShowAndUpdate(form);
        var play = GameSetup.Get<Label>(form, "playButton");

        // Without the game, the launcher says so and stays open.
        Assert.Single(GameSetup.PumpUntil(() => GameSetup.Click(play), () => true));
        Assert.False(form.IsDisposed);

        // Once the stub game is present, Play must dispose the form. The stub's record,
        // ragexe-started.txt, must show it ran with the game folder as its working directory.
        File.Copy(Path.Combine(GameSetup.STUBS, "ragexe.exe"), setup.GameFile("ragexe.exe"));
        GameSetup.PumpUntil(() => GameSetup.Click(play), () => form.IsDisposed);
        string record = setup.GameFile("ragexe-started.txt");
        GameSetup.PumpUntil(() => { }, () => File.Exists(record));
        Assert.Equal("ragexe.exe started in " + setup.Game, File.ReadAllText(record).Trim());
    }

    /// <summary>
    /// Each case expects a click on the named label to dispose the form, and PumpUntil times out
    /// after 30 seconds if it does not.
    /// </summary>
    [Theory]
    [InlineData("closeButton")]
    [InlineData("windowCloseButton")]
    public void CloseAndXCloseTheWindow(string button)
    {
        using var setup = new GameSetup(GameSetup.STUB_SERVER);
        using var form = setup.NewForm();
        GameSetup.ShowAndUpdate(form);
        GameSetup.PumpUntil(() => GameSetup.Click(GameSetup.Get<Label>(form, button)), () => form.IsDisposed);
    }
}
