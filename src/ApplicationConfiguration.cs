using System.Windows.Forms;

namespace GardaTra;

/// <summary>
/// What the generator of newer .NET writes for Windows Forms, done by hand for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
