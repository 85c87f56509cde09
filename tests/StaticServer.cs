/*
 * Serves the files of one folder over HTTP on the loopback address for the tests. The constructor
 * picks a free port, starts the listener on it, and hands request handling to a background task.
 * That task answers one request at a time until Dispose closes the listener. An existing file is
 * sent whole with its length, and any other path gets a 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Quavavo.Britetix.Tests
{
    /// <summary>The update server of the tests: serves a folder's files on 127.0.0.1, as any static HTTP server does.</summary>
    public sealed class StaticServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Uri Url;

        public StaticServer(string directory)
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once so the
            // HttpListener can register that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();

            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext blocks until a request arrives; once Dispose closes the listener
                    // it throws, and the task ends.
                    try { context = _listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }

                    // The request path is unescaped and its leading slash dropped before it is
                    // joined to the folder, so "/packages.txt" maps to directory/packages.txt.
                    var path = Path.Combine(directory, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                    if (File.Exists(path))
                    {
                        var content = File.ReadAllBytes(path);
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    // Close sends the response, with the file body or as an empty 404.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
