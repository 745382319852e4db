/*
 * Starts the tray application unless one of two command-line modes comes first: removing the login
 * entry, or a self-test run against its own data folder. DataDir resolves the storage folder, and
 * Login maintains the per-user Run registry value that launches the program with --background.
 */
using Valnovik.Common;

namespace ClipGrid;

static class Program
{
    internal const string Version = "1.0.10";

    internal static readonly ProductInfo Product = new("ClipGrid", "ClipGrid", "clipgrid",
        Version, "");

    /// <summary>
    /// Resolved on every read: a nonblank CLIPGRID_DATA wins, otherwise a data folder under the
    /// per-user app directory, and the images subfolder is created each time.
    /// </summary>
    internal static string DataDir
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("CLIPGRID_DATA");
            string dir = !string.IsNullOrWhiteSpace(over)
                ? over
                : Path.Combine(AppPaths.ForCurrentUser(Product).LocalDataDir, "data");
            Directory.CreateDirectory(Path.Combine(dir, "images"));
            return dir;
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--remove-login-item"))
        {
            Login.Set(false);
            return 0;
        }

        if (args.Contains("--selftest"))
        {
            int at = Array.IndexOf(args, "--selftest");
            string root = args.Length > at + 1
                ? args[at + 1]
                : Path.Combine(Path.GetTempPath(), "CG-test");
            Directory.CreateDirectory(root);
            // Set before anything reads DataDir, so the test keeps its state under root/data; the
            // argument after --selftest is taken as root whatever it is.
            Environment.SetEnvironmentVariable("CLIPGRID_DATA", Path.Combine(root, "data"));
            ValnovikApp.Initialize();
            Application.Run(new HostForm(args, root));
            return Environment.ExitCode;
        }

        return ValnovikApp.Run(Product, args, () => new HostForm(args, null),
            f => ((HostForm)f).ShowPanel("tray", null));
    }
}

static class Login
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "ClipGrid";

    /// <summary>
    /// Stores the quoted installed exe plus --background, falling back to the running process path
    /// when that file is missing; off deletes the value without error if absent, and registry
    /// failures are ignored.
    /// </summary>
    public static void Set(bool on)
    {
        try
        {
            using Microsoft.Win32.RegistryKey run =
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key)!;
            if (on)
            {
                string exe = AppPaths.ForCurrentUser(Program.Product).InstalledExe;
                if (!File.Exists(exe))
                {
                    exe = Environment.ProcessPath ?? exe;
                }
                run.SetValue(Name, "\"" + exe + "\" --background");
            }
            else
            {
                run.DeleteValue(Name, false);
            }
        }
        catch
        {
        }
    }
}
