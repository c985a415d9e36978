/*
 * Describes how a device is reached: either a TCP host and port or a serial line with its baud
 * rate. Each subclass reports its own physical layer, and the USB variant reports SerialPort as
 * well.
 */
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;

namespace Melvitia.CommunicationLibraryCommon.PhysicalLayer
{
    public enum PhysicalLayerEnum { SerialPort, TcpIp }
}

namespace Melvitia.CommunicationLibraryCommon.DeviceIdentification
{
    public abstract class ConnectionIdent
    {
        public abstract PhysicalLayerEnum PhysicalLayer { get; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy; for the subclasses here that means copying numbers
        /// and sharing only the immutable host string.
        /// </summary>
        public object Clone()
            => MemberwiseClone();
    }

    public class ConnectionIdentTcpIp : ConnectionIdent
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public override PhysicalLayerEnum PhysicalLayer => PhysicalLayerEnum.TcpIp;
    }

    public class ConnectionIdentSerialPort : ConnectionIdent
    {
        public int Baudrate { get; set; }
        public override PhysicalLayerEnum PhysicalLayer => PhysicalLayerEnum.SerialPort;
    }

    // A USB (FTDI D2XX) connection; CommEngine opens only TCP connections, so it refuses this one.
    public class ConnectionIdentFtdid2xx : ConnectionIdent
    {
        public uint Baudrate { get; set; }
        public override PhysicalLayerEnum PhysicalLayer => PhysicalLayerEnum.SerialPort;
    }
}
