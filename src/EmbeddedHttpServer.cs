using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace MIDIController
{
    /// <summary>
    /// Serves the page from the wwwroot folder beside the executable on a free loopback port, so
    /// that WebView2 loads it from a localhost origin (a secure context, which Web MIDI needs).
    /// </summary>
    public class EmbeddedHttpServer
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".js", "application/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".ico", "image/x-icon" },
        };

        private readonly string _rootFolder = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        private HttpListener? _listener;

        /// <summary>
        /// Starts listening on a free loopback port and returns that port.
        /// </summary>
        public int Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, _listener);
            return port;
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        private void OnContext(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, listener);
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }

            try
            {
                Respond(context);
            }
            catch (Exception)
            {
                // The client went away; nothing more to answer.
            }
        }

        private void Respond(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            using (response)
            {
                if (context.Request.HttpMethod != "GET")
                {
                    response.StatusCode = 405;
                    return;
                }

                string relativePath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                if (relativePath.Length == 0)
                {
                    relativePath = "index.html";
                }
                string filePath = Path.Combine(_rootFolder, relativePath);
                if (!File.Exists(filePath))
                {
                    response.StatusCode = 404;
                    return;
                }

                byte[] body = File.ReadAllBytes(filePath);
                response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(filePath), out string? type) ? type : "application/octet-stream";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
