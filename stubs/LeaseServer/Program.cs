// Stand-in for the vendor's license server, which cannot be reached from here. It always refuses:
// every lease request (POST) gets the JSON refusal "invalid_key", whatever the key, and every other
// request, the revocation list among them, gets 404. Listens on 127.0.0.1 only.
// Start: LeaseServer.exe <port>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace LeaseServer
{
    public static class Program
    {
        public const string RefusalMessage = "This license server refuses every key.";

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            Start(port);
            Console.WriteLine("License server stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                using (HttpListenerResponse response = context.Response)
                {
                    context.Request.InputStream.CopyTo(Stream.Null);
                    if (context.Request.HttpMethod != "POST")
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"error\",\"code\":\"invalid_key\",\"message\":\"" + RefusalMessage + "\"}");
                    response.StatusCode = 403;
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
