using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Valnovik.Common;

// The maker's shared library, written here from what ClipGrid calls of it.

internal sealed record ProductInfo(string Name, string Title, string Id, string Version, string Website);

internal sealed class AppPaths
{
    private readonly ProductInfo _product;

    private AppPaths(ProductInfo product) => _product = product;

    internal static AppPaths ForCurrentUser(ProductInfo product) => new(product);

    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    internal string LocalDataDir => Path.Combine(Local, _product.Name);

    // Where a per-user install puts the program.
    internal string InstalledExe => Path.Combine(Local, "Programs", _product.Name, _product.Name + ".exe");
}

internal static class ValnovikApp
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }

    /// <summary>
    /// One instance per user: a later start asks the running one to show itself and exits 0.
    /// </summary>
    internal static int Run(ProductInfo product, string[] args, Func<Form> create, Action<Form> show)
    {
        string pipe = product.Id + "-" + Environment.UserName;
        // The client side goes first, since under Mono a second server of the same name does not
        // fail.
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            client.Connect(300);
            client.WriteByte(1);
            return 0;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
        }
        Initialize();
        Form form = create();
        var listen = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using var server = new NamedPipeServerStream(pipe, PipeDirection.In);
                    server.WaitForConnection();
                    server.ReadByte();
                    form.BeginInvoke(() => show(form));
                }
            }
            catch (Exception)
            {
                // Without the pipe this instance still runs; it just cannot be called to the front.
            }
        }) { IsBackground = true };
        listen.Start();
        if (!args.Contains("--background"))
        {
            EventHandler? once = null;
            once = (_, _) => { Application.Idle -= once; show(form); };
            Application.Idle += once;
        }
        Application.Run(form);
        return Environment.ExitCode;
    }
}

internal static class ValnovikTheme
{
    static ValnovikTheme() =>
        SystemEvents.UserPreferenceChanged += (_, _) => Changed?.Invoke(null, EventArgs.Empty);

    internal static event EventHandler? Changed;

    // Windows keeps the apps' light or dark choice here; a missing value means light.
    internal static bool IsDark =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")
            ?.GetValue("AppsUseLightTheme") is int light && light == 0;
}

internal static class ValnovikNative
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    internal static void UseDarkTitleBar(IntPtr handle, bool dark)
    {
        int on = dark ? 1 : 0;
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }
}
