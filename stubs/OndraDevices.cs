// Stand-in for the Ondra-protocol devices WebSensor2, ULogger, Multilogger, SgxSensor, LoraSensor (hardware this machine lacks).
using System.Security.Cryptography;
using System.Text;

namespace Melvitia.DeviceStandIn;

public abstract class OndraDevice : Device
{
    protected sealed class Fail : Exception
    {
        public readonly byte Code;
        public Fail(byte code) { Code = code; }
    }

    public int SerialNumber { get; set; }

    // Number of payload bytes before data: tag | [group] | addr | cmd | sub[4]
    protected virtual int Head => 7;

    protected abstract byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session);

    public override byte[] Answer(byte[] payload, Session session)
    {
        if (payload.Length < Head) return null;
        var head = payload[..Head];
        byte[] data;
        try { data = Handle(head[Head - 5], head[(Head - 4)..], payload[Head..], session) ?? Array.Empty<byte>(); }
        catch (Fail f)
        {
            head[Head - 5] |= 0x80;
            data = new[] { f.Code };
        }
        return [.. head, .. data];
    }

    protected static byte[] ToBigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

    protected static byte Pattern(int i, int salt) => (byte)((uint)(i * 131 + (i >> 6) + salt * 7) % 255 + 1);

    // A ping that starts a session: logged out, fresh NB; serial number and firmware at 0 and 4.
    protected byte[] StartSession(Session session, int length, int fw)
    {
        session.LoggedIn = false;
        session.NB = new byte[16];
        RandomNumberGenerator.Fill(session.NB);
        var a = Ping(length, SerialNumber);
        ToBigEndian(fw).CopyTo(a, 4);
        return a;
    }

    protected static byte[] Ping(int length, int sn)
    {
        var a = new byte[length];
        ToBigEndian(sn).CopyTo(a, 0);
        return a;
    }
}

public class WebSensor2Device : OndraDevice
{
    public const int EepromSize = 6656, VramSize = 7936;
    TimeSpan clockOffset;

    public WebSensor2Device(int sn, string user, string password)
    {
        SerialNumber = sn;
        User = user ?? "";
        Password = password ?? "";
        // In this stub, memory starts as a pattern derived from the serial number rather than a
        // configuration stored by a device.
        for (int i = 0; i < VramSize; i++) Vram[i] = Pattern(i, sn);
        Array.Copy(Vram, Eeprom, EepromSize);
    }

    public override byte Tag => 1;
    public int FW { get; set; } = 0x00050102;
    public byte NConf { get; set; } = 1;
    public byte SetupAct { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public bool SecureCommRequested => !string.IsNullOrEmpty(Password);
    public byte[] Eeprom { get; } = new byte[EepromSize];
    public byte[] Vram { get; } = new byte[VramSize];
    public int LastAdMode { get; set; } = -1;

    public DateTime Clock
    {
        get => DateTime.Now + clockOffset;
        set => clockOffset = value - DateTime.Now;
    }

    public byte[] ChannelInfo(int ch)
    {
        var info = new byte[127];
        info[0] = (byte)ch;
        ToBigEndian(SerialNumber).CopyTo(info, 1);
        for (int i = 5; i < info.Length; i++) info[i] = Pattern(i, SerialNumber + ch * 1000);
        return info;
    }

    static byte Bcd(int v) => (byte)(v / 10 << 4 | v % 10);
    static int FromBcd(byte b) => (b >> 4) > 9 || (b & 15) > 9 ? -1 : (b >> 4) * 10 + (b & 15);

    byte[] Rtc(int length)
    {
        var t = Clock;
        var a = new byte[length];
        new[] { Bcd(t.Second), Bcd(t.Minute), Bcd(t.Hour), (byte)((int)(t.DayOfWeek + 6) % 7 + 1),
            Bcd(t.Day), Bcd(t.Month), Bcd(t.Year % 100) }.CopyTo(a, 0);
        return a;
    }

    /// <summary>
    /// In this stub, readings are made up rather than measured: each is 200, plus ten times the
    /// position modulo 8, plus the last digit of the clock's seconds.
    /// </summary>
    byte[] Measured(int length)
    {
        var a = Rtc(length);
        int sec = Clock.Second;
        for (int i = 8; i + 1 < length; i += 2)
        {
            int v = 200 + (i - 8) / 2 % 8 * 10 + sec % 10;
            a[i] = (byte)(v >> 8);
            a[i + 1] = (byte)v;
        }
        return a;
    }

    protected override byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session)
    {
        if (SecureCommRequested && !session.LoggedIn && cmd != 1 && cmd != 2) throw new Fail(0xBC);
        int addr = sub[1] << 16 | sub[2] << 8 | sub[3];
        switch (cmd)
        {
            case 1:
                var a = StartSession(session, 87, FW);
                a[8] = NConf;
                a[9] = SetupAct;
                a[10] = (byte)(SecureCommRequested ? 1 : 0);
                session.NB.CopyTo(a, 11);
                return a;
            case 2:
                if (data.Length != 52) throw new Fail(0xB1);
                var user = Encoding.UTF8.GetString(data, 0, 32).TrimEnd('\0');
                var pwdHash = SHA1.HashData([.. Encoding.UTF8.GetBytes(Password), .. new byte[8]]);
                var expected = SHA1.HashData([.. session.NB, .. pwdHash]);
                if (user != User || !data.AsSpan(32, 20).SequenceEqual(expected)) throw new Fail(0xBC);
                session.LoggedIn = true;
                return new byte[] { 1, 3 };
            case 19:
                if (sub[0] == 3) return Rtc(16);
                var src = sub[0] == 1 ? Eeprom : sub[0] == 2 ? Vram : null;
                if (src == null || data.Length < 1 || addr + data[0] * 64 > src.Length) throw new Fail(0xB1);
                return src[addr..(addr + data[0] * 64)];
            case 20:
                if (sub[0] == 3)
                {
                    if (data.Length < 7) throw new Fail(0xB1);
                    var f = data[..7].Select(FromBcd).ToArray();
                    try { Clock = new DateTime(2000 + f[6], f[5], f[4], f[2], f[1], f[0]); }
                    catch (ArgumentException) { throw new Fail(0xB1); }
                    return null;
                }
                if (sub[0] != 2 || addr + data.Length > VramSize) throw new Fail(0xB1);
                if (SetupAct != 1) throw new Fail(0xB2);
                data.CopyTo(Vram, addr);
                return null;
            case 21:
                if (sub[3] >= 8) throw new Fail(0xB1);
                return ChannelInfo(sub[3]);
            case 22:
                if (data.Length < 1 || data[0] > 1) throw new Fail(0xB1);
                LastAdMode = data[0];
                return null;
            case 23:
                var st = Rtc(134);
                ToBigEndian(SerialNumber).CopyTo(st, 8);
                st[12] = SetupAct;
                st[13] = NConf;
                st[14] = (byte)LastAdMode;
                for (int i = 15; i < st.Length; i++) st[i] = Pattern(i, SerialNumber);
                return st;
            case 24:
                return Measured(sub[3] == 1 ? 216 : 120);
            case 28:
                if (data.Length < 1) throw new Fail(0xB1);
                switch (data[0])
                {
                    case 0x01 or 0x11:
                        if (SetupAct != 1) Array.Copy(Eeprom, Vram, EepromSize);
                        SetupAct = 1;
                        break;
                    case 0x02 or 0x12 or 0x0A:
                        SetupAct = 0;
                        break;
                    case 0x03 or 0x13:
                        Array.Copy(Vram, Eeprom, EepromSize);
                        NConf++;
                        SetupAct = 0;
                        break;
                    case 0x09:
                        SetupAct = 2;
                        break;
                    default:
                        throw new Fail(0xB1);
                }
                return null;
            default:
                throw new Fail(0xB0);
        }
    }
}

public class ULoggerDevice : OndraDevice
{
    public ULoggerDevice(int sn, string password)
    {
        SerialNumber = sn;
        Password = password ?? "";
        for (int g = 0; g < 2; g++)
            for (int c = 0; c < 4; c++)
            {
                Counters[g, c] = 1000 + g * 100 + c;
                Min[g, c] = -50 - g * 10 - c;
                Max[g, c] = 500 + g * 10 + c;
            }
    }

    public override byte Tag => 2;
    public int FW { get; set; } = 0x00020003;
    public string Password { get; set; }
    public bool LoginRequired => !string.IsNullOrEmpty(Password);
    public int[,] Counters { get; } = new int[2, 4];
    public int[,] Min { get; } = new int[2, 4];
    public int[,] Max { get; } = new int[2, 4];

    protected override byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session)
    {
        if (LoginRequired && !session.LoggedIn && cmd != 1 && cmd != 3) throw new Fail(0xBC);
        switch (cmd)
        {
            case 1:
                var a = StartSession(session, 57, FW);
                a[8] = (byte)(LoginRequired ? 1 : 0);
                session.NB.CopyTo(a, 9);
                return a;
            case 3:
                if (data.Length != 20) throw new Fail(0xB1);
                if (!data.AsSpan().SequenceEqual(SHA1.HashData([.. session.NB, .. Encoding.UTF8.GetBytes(Password)]))) throw new Fail(0xBC);
                session.LoggedIn = true;
                return null;
            case 29:
                if (sub[3] > 2 || data.Length < 1) throw new Fail(0xB1);
                for (int g = 0; g < 2; g++)
                    for (int c = 0; c < 4; c++)
                        if ((sub[3] == 0 || sub[3] == g + 1) && (data[0] >> c & 1) != 0)
                        {
                            Counters[g, c] = Min[g, c] = Max[g, c] = 0;
                            Console.WriteLine($"ULogger cleared counter and min/max: {(g == 0 ? "user group" : "EP")} channel {c}");
                        }
                return null;
            default:
                throw new Fail(0xB0);
        }
    }
}

public class MultiloggerDevice : OndraDevice
{
    public MultiloggerDevice(int sn) { SerialNumber = sn; }
    public override byte Tag => 5;
    protected override int Head => 8;
    protected override byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session)
        => cmd == 1 ? Ping(56, SerialNumber) : throw new Fail(0xB0);
}

public class SgxSensorDevice : OndraDevice
{
    public SgxSensorDevice(int sn) { SerialNumber = sn; }
    public override byte Tag => 7;
    protected override byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session)
        => cmd == 1 ? Ping(32, SerialNumber) : throw new Fail(0xB0);
}

public class LoraSensorDevice : OndraDevice
{
    public LoraSensorDevice(int sn) { SerialNumber = sn; }
    public override byte Tag => 8;
    protected override byte[] Handle(byte cmd, byte[] sub, byte[] data, Session session)
        => cmd == 1 ? Ping(32, SerialNumber) : throw new Fail(0xB0);
}
