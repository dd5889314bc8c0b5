/*
 * Serves HTTP requests for tests on a loopback port chosen at start. A background thread accepts
 * requests and hands each one to the thread pool, so several requests can run at once. Dispose
 * closes the listener, which ends the accept loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TimeStudioUpdater.Tests
{
    /// <summary>
    /// An HttpListener on a free localhost port that answers each request with the handler.
    /// </summary>
    class LocalServer : IDisposable
    {
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public LocalServer(Action<HttpListenerContext> handler)
        {
            // Port 0 lets the system pick a free port, which is released just before HttpListener
            // binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // After Dispose closes the listener, GetContext throws and the thread ends.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The finally sends the response even when the handler throws.
                        try { handler(context); }
                        finally { context.Response.Close(); }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
