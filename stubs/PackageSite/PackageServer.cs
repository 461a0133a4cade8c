// Stand-in for the mod site's package API (stub-only): a small local HTTP server on 127.0.0.1 that
// answers GET /api/experimental/package/{owner}/{name}/ with the newest version it was given for
// that package, as {"namespace":..,"name":..,"latest":{"version_number":..}}, and 404 otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PackageSite
{
    public sealed class PackageServer : IDisposable
    {
        readonly Dictionary<string, string> _latest = new Dictionary<string, string>();
        TcpListener _listener;

        // How many requests it has answered, so a test knows when the answer is out.
        public int Answered;

        // The base address to give the update check, e.g. "http://127.0.0.1:41234".
        public string Url { get; private set; }

        // Sets the newest version of owner/name (again for a new one).
        public PackageServer Add(string owner, string name, string version)
        {
            lock (_latest) _latest[owner + "/" + name] = version;
            return this;
        }

        // Listens on a free port of 127.0.0.1.
        public PackageServer Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Accept);
            return this;
        }

        public void Dispose() { _listener?.Stop(); }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException) { return; }
                var _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = (reader.ReadLine() ?? "").Split(' ');
                    // Headers are read up to the empty line and not used.
                    for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) { }
                    var body = request.Length > 1 && request[0] == "GET" ? Answer(request[1]) : null;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "{\"detail\":\"Not found.\"}");
                    var head = (body != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n";
                    var headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    Interlocked.Increment(ref Answered);
                }
                catch (IOException) { }
            }
        }

        string Answer(string path)
        {
            var m = Regex.Match(path, "^/api/experimental/package/([^/?]+)/([^/?]+)/?(\\?.*)?$");
            if (!m.Success) return null;
            string owner = m.Groups[1].Value, name = m.Groups[2].Value, version;
            lock (_latest)
                if (!_latest.TryGetValue(owner + "/" + name, out version)) return null;
            return "{\"namespace\":\"" + owner + "\",\"name\":\"" + name + "\",\"full_name\":\"" + owner + "-" + name
                + "\",\"latest\":{\"namespace\":\"" + owner + "\",\"name\":\"" + name + "\",\"version_number\":\"" + version
                + "\",\"full_name\":\"" + owner + "-" + name + "-" + version + "\"}}";
        }
    }
}
