// Stand-in for the company's measuring devices (hardware this machine lacks): command-line entry point.
namespace Melvitia.DeviceStandIn;

public class Program
{
    public static int Main(string[] args)
    {
        int sn = 12345678;
        string user = "admin", password = "";
        if (args.Length < 2 || !int.TryParse(args[1], out int port)) return Usage();
        for (int i = 2; i < args.Length; i++)
        {
            if (i + 1 >= args.Length) return Usage();
            switch (args[i])
            {
                case "--sn": if (!int.TryParse(args[++i], out sn)) return Usage(); break;
                case "--user": user = args[++i]; break;
                case "--password": password = args[++i]; break;
                default: return Usage();
            }
        }
        Device device = args[0] switch
        {
            "websensor2" => new WebSensor2Device(sn, user, password),
            "ulogger" => new ULoggerDevice(sn, password),
            "xport" => new XPortDevice(),
            "rslogger" => new RSLoggerDevice(sn),
            "multilogger" => new MultiloggerDevice(sn),
            "commeter" => new CommeterDevice(sn),
            "sgxsensor" => new SgxSensorDevice(sn),
            "lorasensor" => new LoraSensorDevice(sn),
            _ => null,
        };
        if (device == null) return Usage();
        using var server = new DeviceServer(device, port);
        Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: <websensor2|ulogger|xport|rslogger|multilogger|commeter|sgxsensor|lorasensor> <port> [--sn N] [--user U] [--password P]");
        return 2;
    }
}
