// Stand-in for the licence (registration) server, which is not rebuilt: it listens on this machine only
// and refuses every request with 403 Forbidden, so no registration is ever granted.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class LicenceServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public LicenceServer(int port)
        {
            Address = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The address to point the registration client at.</summary>
        public string Address { get; }

        public int Requests { get; private set; }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Requests++;
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
