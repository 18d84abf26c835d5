// Stand-in for the FMPX server (the vendor's own server, which can't be had): listens with TLS on
// localhost and answers the desktop client's FMPX requests. start.sh beside this file makes the
// certificate, builds and starts it. Arguments: [users.json]. Environment: WELVAREX_FMPX_PORT
// (default 8443), WELVAREX_FMPX_ROOT (default /tmp/welvarex-fmpx: cert.pem, key.pem and the
// test-only control file "paid").
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using FmpxStandIn;

var port = int.TryParse(Environment.GetEnvironmentVariable("WELVAREX_FMPX_PORT"), out var p) ? p : 8443;
var root = Environment.GetEnvironmentVariable("WELVAREX_FMPX_ROOT") is { Length: > 0 } r ? r : "/tmp/welvarex-fmpx";
var usersFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "users.json");
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(root, "cert.pem"), Path.Combine(root, "key.pem"));
var server = new StandInServer(usersFile, Path.Combine(root, "paid"));

var listeners = new List<TcpListener>();
foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
{
    try
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        listeners.Add(listener);
    }
    catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback))
    {
        // No IPv6 loopback on this machine: 127.0.0.1 is enough for "localhost".
    }
}
Console.WriteLine($"FMPX stand-in listening on localhost:{port} (TLS)");
await Task.WhenAll(listeners.Select(AcceptAsync));

async Task AcceptAsync(TcpListener listener)
{
    while (true)
    {
        var tcp = await listener.AcceptTcpClientAsync();
        _ = Task.Run(() => ServeAsync(tcp));
    }
}

async Task ServeAsync(TcpClient tcp)
{
    using (tcp)
    {
        try
        {
            await using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            await server.ServeAsync(tls, ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString());
        }
        catch (Exception e)
        {
            // A dropped link, a failed TLS handshake, a frame that breaks the layout or a stand-in bug:
            // only this connection ends.
            Console.WriteLine($"connection ended: {e.GetType().Name}: {e.Message}");
        }
    }
}
