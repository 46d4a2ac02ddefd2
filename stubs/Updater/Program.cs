// Stand-in for MailNavigator.Updater.exe, the vendor's updater that the add-in's
// MailNavigatorUpdateLauncher starts from %LOCALAPPDATA%/Programs/MailNavigator/updater/:
//   MailNavigator.Updater.exe --url U --sha256 H --version V
// It downloads U, checks its SHA-256 against H, keeps a verified file in
// downloads/ beside itself and refuses (exit 3, nothing kept) on a mismatch.
// It installs nothing. Every step is logged to updater.log beside it.
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

internal static class Program
{
    private static readonly string Home = AppDomain.CurrentDomain.BaseDirectory;

    private static int Main(string[] args)
    {
        string url = Argument(args, "--url"), sha256 = Argument(args, "--sha256"), version = Argument(args, "--version");
        if (url == null || sha256 == null || version == null)
        {
            Log("usage: MailNavigator.Updater --url U --sha256 H --version V");
            return 2;
        }

        using (new Mutex(true, @"Global\MailNavigator.Updater.SingleInstance"))
        {
            try
            {
                Log("Downloading " + version + " from " + url);
                byte[] data;
                using (HttpClient http = new HttpClient())
                {
                    data = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                }

                string actual;
                using (SHA256 sha = SHA256.Create())
                {
                    actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
                }

                if (!string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Log("Refused: SHA-256 " + actual.ToLowerInvariant() + " does not match " + sha256);
                    return 3;
                }

                string name = Path.GetFileName(new Uri(url).AbsolutePath);
                string kept = Path.Combine(Home, "downloads", version, string.IsNullOrEmpty(name) ? "update.bin" : name);
                Directory.CreateDirectory(Path.GetDirectoryName(kept));
                File.WriteAllBytes(kept, data);
                Log("Verified " + data.Length + " bytes, kept " + kept);
                return 0;
            }
            catch (Exception ex)
            {
                Log("Failed: " + ex.Message);
                return 1;
            }
        }
    }

    private static string Argument(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    private static void Log(string message)
    {
        string line = DateTime.UtcNow.ToString("o") + " " + message;
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(Home, "updater.log"), line + Environment.NewLine);
    }
}
