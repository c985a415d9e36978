// Stand-in for the measuring devices (hardware this machine lacks): frame format, sessions and the TCP server.
using System.Net;
using System.Net.Sockets;

namespace Melvitia.DeviceStandIn;

public abstract class Device
{
    public abstract byte Tag { get; }
    public abstract byte[] Answer(byte[] payload, Session session);
}

public class Session
{
    public bool LoggedIn { get; set; }
    public byte[] NB { get; set; } = new byte[16];
}

public static class Frame
{
    public static byte[] Wrap(byte[] payload)
    {
        var f = new byte[payload.Length + 4];
        f[0] = 0x7E;
        f[1] = (byte)payload.Length;
        f[2] = (byte)(payload.Length >> 8);
        payload.CopyTo(f, 3);
        int sum = 0;
        for (int i = 1; i < f.Length - 1; i++) sum += f[i];
        f[^1] = (byte)(256 - sum % 256);
        return f;
    }

    // Returns the payload, an empty array for a bad frame (bad checksum), or null at end of stream.
    public static byte[] Read(Stream stream)
    {
        try
        {
            var b = new byte[1];
            do stream.ReadExactly(b); while (b[0] != 0x7E);
            var len = new byte[2];
            stream.ReadExactly(len);
            var rest = new byte[len[0] | len[1] << 8];
            stream.ReadExactly(rest);
            stream.ReadExactly(b);
            int sum = len[0] + len[1] + b[0];
            foreach (var x in rest) sum += x;
            return sum % 256 == 0 ? rest : Array.Empty<byte>();
        }
        catch (EndOfStreamException) { return null; }
    }
}

public class DeviceServer : IDisposable
{
    readonly Device device;
    readonly TcpListener listener;
    readonly List<TcpClient> clients = new();
    volatile bool disposed;

    public int Port { get; }

    public DeviceServer(Device device, int port = 0)
    {
        this.device = device;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    void AcceptLoop()
    {
        while (!disposed)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            lock (clients)
            {
                if (disposed) { client.Dispose(); return; }
                clients.Add(client);
            }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    void Serve(TcpClient client)
    {
        var session = new Session();
        try
        {
            var stream = client.GetStream();
            byte[] payload;
            while ((payload = Frame.Read(stream)) != null)
            {
                if (payload.Length == 0 || payload[0] != device.Tag) continue;
                byte[] answer;
                lock (device)
                {
                    try { answer = device.Answer(payload, session); }
                    catch (Exception) { answer = null; }
                }
                if (answer != null) stream.Write(Frame.Wrap(answer));
            }
        }
        catch (Exception) { }
        finally
        {
            lock (clients) clients.Remove(client);
            client.Dispose();
        }
    }

    public void Dispose()
    {
        disposed = true;
        listener.Stop();
        lock (clients)
        {
            foreach (var c in clients) c.Dispose();
            clients.Clear();
        }
    }
}
