// Stand-in for the back end server that Mock3 checks; the real back end is not in this repository.
// GET /{state} looks the state up in the states file, calls the microservice URL given there and answers with its body.
// The fields that a microservice returns are kept, and fill the {name} parts of the later URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackEnd
{
    class Program
    {
        static void Main(string[] args)
        {
            String path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "states.json");
            JObject states = JObject.Parse(File.ReadAllText(path));
            Dictionary<String, String> values = new Dictionary<String, String>();
            HttpClient client = new HttpClient();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();
            Console.WriteLine(String.Format("Back end stand-in listening on http://127.0.0.1:8080/ with {0}", path));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                String state = context.Request.Url.AbsolutePath.Trim('/');

                if (states[state] == null)
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    response.Close();
                    continue;
                }

                String uri = (String)states[state];
                foreach (var pair in values)
                {
                    uri = uri.Replace("{" + pair.Key + "}", pair.Value);
                }

                String body = client.GetStringAsync(uri).Result;
                foreach (var field in JObject.Parse(body))
                {
                    values[field.Key] = field.Value.ToString();
                }

                byte[] buffer = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
        }
    }
}
