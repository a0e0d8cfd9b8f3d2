// Stand-in for the licence server, a sign-in service that is not rebuilt here. It listens on the
// base URL given as its argument and refuses every request with HTTP 403 and no token.
using System;
using System.IO;
using System.Net;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
            listener.Start();
            Console.WriteLine("Licence stand-in listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine("refused " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                context.Response.StatusCode = 403;
                context.Response.Close();
            }
        }
    }
}
