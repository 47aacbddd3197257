using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaTra.Tests;

/// <summary>
/// A test's own game folder and update server: python3's http.server over a served folder on
/// 127.0.0.1, all removed on Dispose.
/// </summary>
public sealed class GameSetup : IDisposable
{
    public static readonly string STUBS = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
    public static readonly string STUB_SERVER = Path.Combine(STUBS, "server");
    public const string DEAD_URL = "http://127.0.0.1:1";

    public readonly string Root = Path.Combine(
        Path.GetTempPath(),
        $"launcher-test-{Guid.NewGuid():N}");
    public string Game => Path.Combine(Root, "game");
    public string Served => Path.Combine(Root, "served");
    public readonly string Url;
    private readonly Process server;

    public GameSetup(string? servedCopy = null)
    {
        Directory.CreateDirectory(Game);
        Directory.CreateDirectory(Served);
        if (servedCopy != null)
        {
            foreach (string file in Directory.GetFiles(servedCopy))
                File.Copy(file, Path.Combine(Served, Path.GetFileName(file)));
        }
        server = Process.Start(new ProcessStartInfo(
            "python3",
            $"-u -m http.server 0 --bind 127.0.0.1 --directory \"{Served}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // "Serving HTTP on 127.0.0.1 port 40123 (http://127.0.0.1:40123/) ..."
        string line = server.StandardOutput.ReadLine() ?? "";
        Url = line.Split('(', ')')[1].TrimEnd('/');
    }

    /// <summary>Serves a file and lists it in checksums.txt as md5sum would, or with the
    /// checksum of other text.</summary>
    public void Serve(string name, string text, string? checksumOf = null)
    {
        File.WriteAllText(Path.Combine(Served, name), text);
        using var md5 = MD5.Create();
        string hash = BitConverter.ToString(md5.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes(checksumOf ?? text))).Replace("-", "").ToLowerInvariant();
        File.AppendAllText(Path.Combine(Served, "checksums.txt"), $"{hash}  {name}\n");
    }

    public void Manifest(params string[] lines) =>
        File.WriteAllLines(Path.Combine(Served, "manifest.txt"), lines);

    public string GameFile(string relative) => Path.Combine(Game, relative);

    /// <summary>The launcher's form, as Program.Main builds it, pointed at this server and
    /// with this game folder as its own folder.</summary>
    public UpdaterForm NewForm(string? baseUrl = null)
    {
        Environment.SetEnvironmentVariable("UPDATER_BASE_URL", baseUrl ?? Url);
        Environment.SetEnvironmentVariable("UPDATER_FALLBACK_URL", Url);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new UpdaterForm();
        typeof(UpdaterForm).GetField("BaseDirectory", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(form, Game + Path.DirectorySeparatorChar);
        return form;
    }

    public static T Get<T>(UpdaterForm form, string field) =>
        (T)typeof(UpdaterForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(form)!;

    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>Starts an action and pumps the UI thread until done, closing any message box
    /// and returning the captions of those it closed.</summary>
    public static List<string> PumpUntil(Action start, Func<bool> done, int seconds = 30)
    {
        var closed = new List<string>();
        using var dismiss = new System.Windows.Forms.Timer { Interval = 100 };
        dismiss.Tick += (_, _) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open is UpdaterForm) continue;
                closed.Add(open.Text);
                open.Close();
            }
        };
        dismiss.Start();
        start();
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The launcher did not finish.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return closed;
    }

    /// <summary>Shows the form and waits for its update to end in success or failure.</summary>
    public static List<string> ShowAndUpdate(UpdaterForm form)
    {
        var status = Get<Label>(form, "statusLabel");
        return PumpUntil(form.Show, () => status.Text is "Update complete." or "Update failed.");
    }

    public void Dispose()
    {
        try { server.Kill(); } catch (InvalidOperationException) { }
        server.Dispose();
        Directory.Delete(Root, true);
    }
}
