/*
 * Exercises UpdateManifest.Load's parsing and refusals, and ApplyDeletes' ordering. Each test
 * writes manifest lines to root/manifest.txt and loads them against root/game, inside a fresh temp
 * folder. Failures surface as InvalidDataException and are matched only by the start of their
 * message.
 */
using Xunit;

namespace GardaTra.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own root, and Dispose deletes
/// it afterwards.
/// </summary>
public sealed class UpdateManifestTests : IDisposable
{
    private readonly string root = Path.Combine(
        Path.GetTempPath(),
        $"manifest-test-{Guid.NewGuid():N}");

    public UpdateManifestTests() => Directory.CreateDirectory(Path.Combine(root, "game"));

    public void Dispose() => Directory.Delete(root, true);

    string Game => Path.Combine(root, "game");

    /// <summary>
    /// The manifest file sits beside the game folder, not inside it.
    /// </summary>
    UpdateManifest Load(params string[] lines)
    {
        string file = Path.Combine(root, "manifest.txt");
        File.WriteAllLines(file, lines);
        return UpdateManifest.Load(file, Game);
    }

    /// <summary>
    /// Each case pairs input lines with an expected message prefix. "a.txt| " has an empty second
    /// field after trimming. "A.TXT|b.txt" clashes with "a.txt", so targets are compared regardless
    /// of case. "#delete|a.txt|a.txt" deletes a downloaded target, and "#delete|old.txt|b.txt"
    /// names a replacement no line downloads. A directory deletion may not cover a download or nest
    /// inside another deletion. The path forms "..", rooted, "./" and a trailing dot are all
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("Invalid manifest line", "a.txt|a.txt|extra")]
    [InlineData("Invalid manifest line", "a.txt| ")]
    [InlineData("Use #delete|", "#delete|a.txt")]
    [InlineData("Use #delete-dir|", "#delete-dir|old|a.txt|b")]
    [InlineData("Remove the leading backslash", "\\#delete|old.txt|a.txt")]
    [InlineData("Duplicate download target", "a.txt|a.txt", "A.TXT|b.txt")]
    [InlineData("Conflicting deletion", "a.txt|a.txt", "#delete|a.txt|a.txt")]
    [InlineData("Deletion requires a manifest download", "a.txt|a.txt", "#delete|old.txt|b.txt")]
    [InlineData("Conflicting directory deletion", "data/a.txt|a.txt", "#delete-dir|data|data/a.txt")]
    [InlineData("Conflicting directory deletion", "a.txt|a.txt", "#delete-dir|old|a.txt", "#delete-dir|old/sub|a.txt")]
    [InlineData("Unsafe update path", "../a.txt|a.txt")]
    [InlineData("Unsafe update path", "/etc/a.txt|a.txt")]
    [InlineData("Unsafe update path", "data/./a.txt|a.txt")]
    [InlineData("Unsafe update path", "a.txt.|a.txt")]
    public void BadOrConflictingLinesAreRefused(string error, params string[] lines)
    {
        var ex = Assert.Throws<InvalidDataException>(() => Load(lines));
        Assert.StartsWith(error, ex.Message);
    }

    [Fact]
    public void LinesAreTrimmedAndCommentsSkipped()
    {
        // Comment and blank lines are dropped and each field is trimmed, so " data/a.txt | a.txt "
        // becomes target "data/a.txt" with source "a.txt".
        var manifest = Load("# comment", " data/a.txt | a.txt ", "", "#delete| old.txt |data/a.txt");
        Assert.Equal(new UpdateFile("data/a.txt", "a.txt"), Assert.Single(manifest.Files));
        Assert.Equal(new DeleteFile("old.txt", "data/a.txt"), Assert.Single(manifest.Deletes));
    }

    [Fact]
    public void LinkedPathIsRefused()
    {
        Directory.CreateDirectory(Path.Combine(root, "elsewhere"));
        // Uses ln -s, so this test needs a Unix host. The target is refused because its parent is
        // a link, even though data/a.txt itself does not exist yet.
        System.Diagnostics.Process.Start("ln",
            $"-s \"{Path.Combine(root, "elsewhere")}\" \"{Path.Combine(Game, "data")}\"")!.WaitForExit();
        var ex = Assert.Throws<InvalidDataException>(() => Load("data/a.txt|a.txt"));
        Assert.StartsWith("Linked update path", ex.Message);
    }

    [Fact]
    public void NothingIsDeletedUntilTheReplacementIsVerified()
    {
        File.WriteAllText(Path.Combine(Game, "old.txt"), "old");
        File.WriteAllText(Path.Combine(Game, "a.txt"), "new");
        var manifest = Load("a.txt|a.txt", "#delete|old.txt|a.txt");
        var verified = new HashSet<string>();

        // With an empty verified set, ApplyDeletes throws and old.txt survives.
        var ex = Assert.Throws<InvalidDataException>(() => manifest.ApplyDeletes(Game, verified));
        Assert.StartsWith("Replacement is not verified", ex.Message);
        Assert.True(File.Exists(Path.Combine(Game, "old.txt")));

        // The set must hold the resolved path that Resolve returns, not the manifest's relative
        // name.
        verified.Add(UpdateManifest.Resolve(Game, "a.txt"));
        manifest.ApplyDeletes(Game, verified);
        Assert.False(File.Exists(Path.Combine(Game, "old.txt")));
    }

    [Fact]
    public void DirectoryDeletionRemovesItsTreeAndNotASiblingWithTheSamePrefix()
    {
        // The read-only file inside the tree is still removed with it. data2.txt shares the "data"
        // prefix but must survive.
        Directory.CreateDirectory(Path.Combine(Game, "data", "sub"));
        File.WriteAllText(Path.Combine(Game, "data", "sub", "x.txt"), "x");
        File.SetAttributes(Path.Combine(Game, "data", "sub", "x.txt"), FileAttributes.ReadOnly);
        File.WriteAllText(Path.Combine(Game, "data2.txt"), "new");
        var manifest = Load("data2.txt|data2.txt", "#delete-dir|data|data2.txt");

        manifest.ApplyDeletes(Game, new HashSet<string> { UpdateManifest.Resolve(Game, "data2.txt") });

        Assert.False(Directory.Exists(Path.Combine(Game, "data")));
        Assert.True(File.Exists(Path.Combine(Game, "data2.txt")));
        // The third argument true asks Resolve for a directory, so an existing file at that path
        // is refused.
        var again = Assert.Throws<InvalidDataException>(() => UpdateManifest.Resolve(Game, "data2.txt", true));
        Assert.StartsWith("Expected a directory, not a file", again.Message);
    }
}
