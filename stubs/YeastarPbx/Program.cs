// Stand-in for the Yeastar PBX, a device that is not rebuilt here. It listens on the base URL given
// as its argument and serves only the calls the GarmeMex service makes: get_token, and create,
// update and delete of company contacts, which it keeps in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YeastarPbx
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var tokens = new HashSet<string>();
            var contacts = new Dictionary<int, JObject>();
            int lastId = 0;
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
            listener.Start();
            Console.WriteLine("PBX stand-in listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string call = context.Request.Url.AbsolutePath.Replace("/openapi/v1.0/", "");
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                JObject posted = body.Length > 0 ? JObject.Parse(body) : null;
                int.TryParse(context.Request.QueryString["id"], out int id);
                object answer = new { errcode = 2, errmsg = "UNKNOWN CALL OR CONTACT" };

                // Any body gets a token here, whereas a real PBX checks the username and password
                // before issuing one.
                if (call == "get_token")
                {
                    string token = Guid.NewGuid().ToString("N");
                    tokens.Add(token);
                    answer = new { errcode = 0, errmsg = "SUCCESS", access_token = token };
                }
                else if (!tokens.Contains(context.Request.QueryString["access_token"]))
                {
                    answer = new { errcode = 1, errmsg = "UNKNOWN TOKEN" };
                }
                else if (call == "company_contact/create")
                {
                    id = ++lastId;
                    posted["Id"] = id;
                    contacts[id] = posted;
                    answer = new { errcode = 0, errmsg = "SUCCESS", id };
                }
                else if (call == "company_contact/update" && contacts.ContainsKey(id = (int?)posted?["Id"] ?? 0))
                {
                    contacts[id] = posted;
                    answer = new { errcode = 0, errmsg = "SUCCESS" };
                }
                else if (call == "company_contact/delete" && contacts.Remove(id))
                {
                    answer = new { errcode = 0, errmsg = "SUCCESS" };
                }

                Console.WriteLine($"{call} id={id} {body}");
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(json, 0, json.Length);
                context.Response.Close();
            }
        }
    }
}
