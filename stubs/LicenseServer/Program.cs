// STAND-IN for the licence server, which can't be had here. It listens on 127.0.0.1 at the port
// given as its argument and refuses every request: each POST gets {"Success":false,"Error":...},
// the error naming what was asked. It issues no token, so no licence can ever be activated.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                var answer = JsonConvert.SerializeObject(new { Success = false, Error = Refuse(body) });
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public static string Refuse(string body)
        {
            JObject request;
            try
            {
                request = JObject.Parse(body);
            }
            catch (JsonException)
            {
                return "Refused: unreadable request";
            }

            var code = (string)request["ActivationCode"];
            if (request["MachineId"] != null)
            {
                return "Refused: activation of code " + code;
            }

            if (request.Property("ActivationCode") != null)
            {
                return code != null ? "Refused: deactivation of code " + code : "Refused: deactivation of a stored licence";
            }

            return "Refused: refresh of a token";
        }
    }
}
