// Stand-in for the recognition service's OAuth client-credentials token endpoint (a sign-in
// service), compiled into the tests only. It knows one API key and secret key, listens on
// 127.0.0.1 at a free port and issues random tokens that it remembers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
    public sealed class TokenServer : IDisposable
    {
        readonly string apiKey;
        readonly string secretKey;
        readonly HashSet<string> issued = new HashSet<string>();
        readonly HttpListener listener = new HttpListener();

        public string BaseAddress { get; }

        public TokenServer(string apiKey, string secretKey)
        {
            this.apiKey = apiKey;
            this.secretKey = secretKey;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public bool Issued(string token)
        {
            lock (issued)
            {
                return issued.Contains(token);
            }
        }

        void Serve()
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
                    return;
                }
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/oauth/2.0/token")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(Answer(HttpUtility.ParseQueryString(body)));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        string Answer(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["client_id"] != apiKey)
            {
                return "{\"error\":\"invalid_client\",\"error_description\":\"unknown client id\"}";
            }
            if (form["client_secret"] != secretKey)
            {
                return "{\"error\":\"invalid_client\",\"error_description\":\"Client authentication failed\"}";
            }
            string token = Guid.NewGuid().ToString("N");
            lock (issued)
            {
                issued.Add(token);
            }
            // Unlike an OAuth 2.0 server, this one never lets a token lapse: expires_in is a fixed
            // number, and Issued keeps returning true for every token it gave out, however long
            // ago.
            return "{\"access_token\":\"" + token + "\",\"expires_in\":2592000}";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
