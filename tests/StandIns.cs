using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// The tests share the fixed licence and config paths, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class StandIns
{
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYRINEX-TO-YeaStar-Sync");
    public static readonly string LicensePath = Path.Combine(DataFolder, "license.jwt");

    static readonly Lazy<string> licenseServer =
        new Lazy<string>(() => Start(LicenseServer.Program.Main, "http://127.0.0.1:18091/"));

    public static string LicenseServerUrl => licenseServer.Value;

    public static void RemoveLicense()
    {
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
    }

    // Runs a stand-in's Main on a background thread and returns its URL once it answers.
    public static string Start(Action<string[]> main, string url)
    {
        new Thread(() => main(new[] { url })) { IsBackground = true }.Start();
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (var client = new WebClient()) client.DownloadString(url);
                return url;
            }
            catch (WebException e) when (e.Response != null) { return url; }
            catch (WebException) when (attempt < 50) { Thread.Sleep(100); }
        }
    }
}
