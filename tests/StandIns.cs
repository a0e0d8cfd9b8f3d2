using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests share the fixed licence, config and log paths, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class StandIns
{
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SYRINEX-TO-YeaStar-Sync");
    public static readonly string LicensePath = Path.Combine(DataFolder, "license.jwt");

    static readonly Lazy<string> licenseServer =
        new Lazy<string>(() => Start(LicenseServer.Program.Main, "http://127.0.0.1:18091/"));
    static readonly Lazy<string> pbx =
        new Lazy<string>(() => Start(YeastarPbx.Program.Main, "http://127.0.0.1:18093/"));

    public static string LicenseServerUrl => licenseServer.Value;
    public static string PbxUrl => pbx.Value;

    public static void RemoveLicense()
    {
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
    }

    // Runs a stand-in's Main on a background thread and returns its URL once it answers.
    static string Start(Action<string[]> main, string url)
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

// A server of the test's own: answers every request with one text and records each request as
// "METHOD path?query user-agent body".
sealed class Recorder : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly List<string> Requests = new List<string>();

    public Recorder(string url, string answer)
    {
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                lock (Requests)
                    Requests.Add($"{request.HttpMethod} {request.Url.PathAndQuery} {request.UserAgent} {new StreamReader(request.InputStream).ReadToEnd()}");
                var body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
