/*
 * Describes a device by serial number, connection and protocol. The per-kind subclasses change
 * only the default serial baud rate, which is 9600 unless the MultiLogger, SgxSensor and
 * LoraSensor idents override it to 115200.
 */
using Melvitia.CommunicationLibraryCommon.DeviceIdentification;
using Melvitia.Types;

namespace Melvitia.CommunicationLibrary.DeviceIdentification;

public class DeviceIdent
{
    public int? SerialNumber { get; set; }
    public ConnectionIdent ConnIdent { get; set; }
    public ProtocolTypesEnum ProtocolType { get; set; }

    protected virtual int DefaultBaudrate => 9600;
    /// <summary>
    /// Builds a new serial connection ident on every read, with only the baud rate set.
    /// </summary>
    public ConnectionIdentSerialPort GetDefaultConnectionIdentSerialPort => new() { Baudrate = DefaultBaudrate };
}

public class RSLoggerIdent : DeviceIdent { }

public class CommeterIdent : DeviceIdent { }

public class MultiLoggerIdent : DeviceIdent
{
    protected override int DefaultBaudrate => 115200;
}

public class SgxSensorIdent : DeviceIdent
{
    protected override int DefaultBaudrate => 115200;
}

public class LoraSensorIdent : DeviceIdent
{
    protected override int DefaultBaudrate => 115200;
}
