using System.Reflection;

namespace ClipGrid;

// .NET 8 members that the code uses and net48 lacks, so those lines stay as they are.
static class Compat
{
    extension(Environment)
    {
        // Under Mono this is the entry assembly's path, as there is no native host.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }
    }

    extension(IntPtr)
    {
        public static bool operator ==(IntPtr a, int b) => a.ToInt64() == b;
        public static bool operator !=(IntPtr a, int b) => a.ToInt64() != b;
    }
}
