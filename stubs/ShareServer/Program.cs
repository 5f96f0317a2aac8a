// Stand-in for the sharing service, which is outside this program: a POST stores a PNG under a new
// name and answers with its link, a GET of that link returns it. Shots live in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Quatetra.PrtSc.ShareServer
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8931/";
            var shots = new Dictionary<string, byte[]>();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Слушаю " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string name = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
                byte[] body = null;
                if (context.Request.HttpMethod == "POST")
                {
                    name = Guid.NewGuid().ToString("N") + ".png";
                    using (var data = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(data);
                        shots[name] = data.ToArray();
                    }
                    body = Encoding.UTF8.GetBytes(prefix + name);
                    context.Response.ContentType = "text/plain; charset=utf-8";
                }
                else if (context.Request.HttpMethod == "GET" && shots.TryGetValue(name, out body))
                    context.Response.ContentType = "image/png";
                else
                    context.Response.StatusCode = 404;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
