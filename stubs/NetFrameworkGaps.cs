// Stand-ins for the .NET members that the setup calls and net48 lacks.
using System.IO.Compression;

namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware
}

internal static class NetFrameworkGaps
{
    extension(Application)
    {
        // Mono has no DPI awareness to apply.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                var path = Path.Combine(destinationDirectoryName, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (entry.Name.Length > 0) entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
