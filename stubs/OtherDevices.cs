// Stand-in for the XPortFlash, RSLogger and Commeter devices (hardware this machine lacks).
namespace Melvitia.DeviceStandIn;

public class XPortDevice : Device
{
    readonly byte[][] areas = new byte[5][];

    public XPortDevice()
    {
        for (int a = 1; a <= 4; a++)
        {
            areas[a] = new byte[128];
            for (int i = 0; i < 128; i++) areas[a][i] = (byte)(a * 16 + i % 16 + 1);
        }
    }

    public override byte Tag => 3;
    public int ResetCount { get; set; }
    public byte[] Area(int area) => areas[area];

    public override byte[] Answer(byte[] payload, Session session)
    {
        if (payload.Length < 5) return null;
        byte job = payload[1], area = payload[2];
        bool areaOk = area >= 1 && area <= 4;
        byte[] data = Array.Empty<byte>();
        byte status = 0;
        if (job == 0 && areaOk)
            data = (byte[])areas[area].Clone();
        else if (job == 1 && areaOk && payload.Length - 5 <= 128)
        {
            Array.Clear(areas[area]);
            Array.Copy(payload, 5, areas[area], 0, payload.Length - 5);
            if (payload[4] != 0) Reset("after write");
        }
        else if (job == 2)
            Reset($"version {payload[3]}");
        else
            status = 1;
        return [Tag, job, status, .. data];
    }

    void Reset(string why)
    {
        ResetCount++;
        Console.WriteLine($"XPort reset ({why}), resets so far: {ResetCount}");
    }
}

public class RSLoggerDevice : Device
{
    public RSLoggerDevice(int sn) { SerialNumber = sn; }
    public override byte Tag => 4;
    public int SerialNumber { get; set; }
    public int FW { get; set; } = 0x01020304;

    internal static byte[] BcdSn(int sn)
    {
        var a = new byte[4];
        for (int i = 3; i >= 0; i--, sn /= 100) a[i] = (byte)(sn / 10 % 10 << 4 | sn % 10);
        return a;
    }

    public override byte[] Answer(byte[] payload, Session session)
    {
        if (payload.Length < 5) return null;
        return payload[1] switch
        {
            7 => [Tag, 7, 1],
            3 => [Tag, 3, .. BcdSn(SerialNumber), (byte)(FW >> 24), (byte)(FW >> 16), (byte)(FW >> 8), (byte)FW],
            _ => null,
        };
    }
}

public class CommeterDevice : Device
{
    public CommeterDevice(int sn) { SerialNumber = sn; }
    public override byte Tag => 6;
    public int SerialNumber { get; set; }
    public int FW { get; set; } = 0x010203;

    public override byte[] Answer(byte[] payload, Session session)
    {
        if (payload.Length != 4 || payload[1] != 5 || payload[2] != 31 || payload[3] != 240) return null;
        return [Tag, .. RSLoggerDevice.BcdSn(SerialNumber), 31, (byte)(FW >> 16), (byte)(FW >> 8), (byte)FW];
    }
}
