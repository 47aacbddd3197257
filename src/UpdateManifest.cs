/*
 * Parses an update manifest into download entries, file deletions and directory deletions, checks
 * them against a game root, and later carries out the deletions. Load splits each line into one of
 * the three lists and ends by calling Validate. Resolve is the one path check used by validation
 * and by every delete step. ApplyDeletes is meant to run after downloads are verified: it
 * validates again, requires each replacement in the verified set and on disk, and inspects every
 * directory tree before deleting files and then directories.
 */
namespace GardaTra;

public record UpdateFile(string LocalPath, string RemoteName);
/// <summary>
/// Used for both file and directory deletions. ReplacementPath must match a download target in
/// Files, so nothing is removed without a replacement.
/// </summary>
public record DeleteFile(string LocalPath, string ReplacementPath);

public sealed class UpdateManifest
{
    public List<UpdateFile> Files { get; } = new();
    public List<DeleteFile> Deletes { get; } = new();
    public List<DeleteFile> DirectoryDeletes { get; } = new();

    public static UpdateManifest Load(string filename, string root)
    {
        var manifest = new UpdateManifest();
        foreach (string raw in File.ReadAllLines(filename))
        {
            string line = raw.Trim();
            // An escaped directive gets its own message here. Otherwise it would reach the
            // download branch and fail with a vaguer error.
            if (line.StartsWith("\\#delete|", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("\\#delete-dir|", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Remove the leading backslash before #delete in the manifest.");
            if (line.StartsWith("#delete-dir|", StringComparison.OrdinalIgnoreCase))
            {
                // Parts are trimmed, so "#delete-dir| old | new " yields ["#delete-dir", "old",
                // "new"]. A fourth field, or a missing one, is rejected.
                string[] parts = line.Split('|').Select(part => part.Trim()).ToArray();
                if (parts.Length != 3) throw new InvalidDataException("Use #delete-dir|old-local-directory|replacement-local-path");
                manifest.DirectoryDeletes.Add(new DeleteFile(parts[1], parts[2]));
            }
            else if (line.StartsWith("#delete|", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = line.Split('|').Select(part => part.Trim()).ToArray();
                if (parts.Length != 3) throw new InvalidDataException("Use #delete|old-local-path|replacement-local-path");
                manifest.Deletes.Add(new DeleteFile(parts[1], parts[2]));
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                string[] parts = line.Split('|').Select(part => part.Trim()).ToArray();
                // A download line is "local|remote", e.g. "bin/a.dll|a.dll". An empty local part
                // passes here but is rejected later by Resolve in Validate.
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1]))
                    throw new InvalidDataException("Invalid manifest line: " + line);
                manifest.Files.Add(new UpdateFile(parts[0], parts[1]));
            }
        }
        manifest.Validate(root);
        return manifest;
    }

    public void Validate(string root)
    {
        // Case-insensitive, so "Data/A.txt" and "data/a.txt" count as the same target.
        var downloads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (!downloads.Add(Resolve(root, file.LocalPath))) throw new InvalidDataException("Duplicate download target: " + file.LocalPath);
        }
        var deletedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var deletion in Deletes)
        {
            string path = Resolve(root, deletion.LocalPath);
            // A file may not be deleted twice or be both deleted and downloaded.
            if (!deletedFiles.Add(path) || downloads.Contains(path)) throw new InvalidDataException("Conflicting deletion: " + deletion.LocalPath);
            if (!downloads.Contains(Resolve(root, deletion.ReplacementPath)))
                throw new InvalidDataException("Deletion requires a manifest download for " + deletion.ReplacementPath);
        }
        var deletedDirectories = new List<string>();
        foreach (var deletion in DirectoryDeletes)
        {
            string path = Resolve(root, deletion.LocalPath, true);
            // A directory deletion may not contain any download or file-deletion target, which
            // includes its own replacement. It may also not equal, contain or sit inside an
            // earlier directory deletion.
            if (downloads.Any(p => IsWithin(p, path)) || deletedFiles.Any(p => IsWithin(p, path)) || deletedDirectories.Any(p => IsWithin(p, path) || IsWithin(path, p)))
                throw new InvalidDataException("Conflicting directory deletion: " + deletion.LocalPath);
            if (!downloads.Contains(Resolve(root, deletion.ReplacementPath)))
                throw new InvalidDataException("Deletion requires a manifest download for " + deletion.ReplacementPath);
            deletedDirectories.Add(path);
        }
    }

    /// <summary>
    /// The appended separator keeps "game\data" from matching "game\database".
    /// </summary>
    static bool IsWithin(string path, string directory) =>
        path.Equals(directory, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static string Resolve(string root, string relative, bool directory = false)
    {
        string[] parts = relative.Replace('\\', '/').Split('/');
        // For example, "mods/../x" fails on "..", and "a//b" fails on its empty segment.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(' ') || p.EndsWith('.') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("Unsafe update path: " + relative);
        // Trimming and then adding one separator lets the prefix check below reject a sibling such
        // as "C:\GameOld" when the root is "C:\Game".
        string boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string rootFull = string.Concat(boundary, Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(rootFull, Path.Combine(parts)));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes game directory: " + relative);
        // Walks from the target up through every ancestor, including those above root. Missing
        // components are ignored, so paths not yet created still resolve.
        for (string? check = full; check != null; check = Path.GetDirectoryName(check))
        {
            try { if ((File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked update path is not supported: " + relative); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        if (!directory && Directory.Exists(full)) throw new InvalidDataException("Expected a file, not a directory: " + relative);
        if (directory && File.Exists(full)) throw new InvalidDataException("Expected a directory, not a file: " + relative);
        return full;
    }

    public void ApplyDeletes(string root, ISet<string> verified, Action<string>? report = null)
    {
        Validate(root);
        // Every replacement is checked before any deletion starts. The verified set must hold full
        // paths in the form Resolve returns.
        foreach (var deletion in Deletes.Concat(DirectoryDeletes))
        {
            string replacement = Resolve(root, deletion.ReplacementPath);
            if (!verified.Contains(replacement) || !File.Exists(replacement)) throw new InvalidDataException("Replacement is not verified: " + deletion.ReplacementPath);
        }
        // Whole trees are inspected first, so a linked or unsafe entry aborts the run before any
        // file is deleted.
        foreach (var deletion in DirectoryDeletes) InspectDirectory(root, deletion.LocalPath);
        foreach (var deletion in Deletes) DeleteExactFile(root, deletion.LocalPath, report);
        foreach (var deletion in DirectoryDeletes) DeleteDirectory(root, deletion.LocalPath, report);
    }

    static void InspectDirectory(string root, string relative)
    {
        string path = Resolve(root, relative, true);
        if (!Directory.Exists(path)) return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            // Each entry is converted back to a root-relative path so it goes through the full
            // Resolve checks.
            string child = Path.GetRelativePath(root, entry);
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) InspectDirectory(root, child);
            else Resolve(root, child); // Throws for unsafe or linked paths.
        }
    }

    static void DeleteDirectory(string root, string relative, Action<string>? report)
    {
        string path = Resolve(root, relative, true);
        if (!Directory.Exists(path)) { report?.Invoke("Already absent: " + path); return; }
        // The entry list is taken before anything is removed. Subdirectories are emptied and
        // deleted bottom-up.
        foreach (string entry in Directory.GetFileSystemEntries(path))
        {
            string child = Path.GetRelativePath(root, entry);
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) DeleteDirectory(root, child, report);
            else DeleteExactFile(root, child, report);
        }
        // Resolved again once the children are gone, so links are rechecked just before the
        // non-recursive delete. That delete fails if anything remains in the directory.
        path = Resolve(root, relative, true);
        try { Directory.Delete(path, false); report?.Invoke("Deleted directory: " + path); }
        catch (Exception ex) { throw new IOException($"Could not delete directory {path}: {ex.Message}", ex); }
    }

    static void DeleteExactFile(string root, string relative, Action<string>? report)
    {
        // Resolve against the current directory contents before every operation.
        // This rejects filenames that Windows normalizes, such as trailing dots
        // or spaces, and linked paths.
        string path = Resolve(root, relative);
        report?.Invoke("Delete target: " + path);
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { report?.Invoke("Already absent: " + path); return; }
        catch (DirectoryNotFoundException) { report?.Invoke("Already absent: " + path); return; }
        // File.Delete fails on read-only files, so the flag is cleared first and remembered in
        // case it must be restored.
        bool readOnly = (attributes & FileAttributes.ReadOnly) != 0;
        try
        {
            if (readOnly) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
            // Treats a file that is still present after deletion as a failure.
            if (File.Exists(path)) throw new IOException("File still exists after deletion.");
            report?.Invoke("Deleted: " + path);
        }
        catch (Exception ex)
        {
            // If the file survives, its original attributes, including read-only, are put back
            // before the error is rethrown.
            if (readOnly && File.Exists(path)) { try { File.SetAttributes(path, attributes); } catch (Exception attributeError) { report?.Invoke("Cannot restore attributes: " + attributeError.Message); } }
            throw new IOException($"Could not delete {path}: {ex.Message}", ex);
        }
    }
}
