/*
 * Defines the request and answer classes of each device protocol that rides in the common frame,
 * each told apart by a distinct tag byte from 1 to 8. The five Ondra-family requests reuse the
 * Ondra layout, and their answers go through the positive/negative check. RSLogger and Commeter
 * requests are a tag followed by plain bytes, and the XPort flash request has its own fixed
 * header. Each answer class decodes the payload after the tag and, except Commeter's, checks that
 * it echoes the request, throwing DevCommException otherwise.
 */
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommunicationLibraryCommon.Protocols.XPortFlashProtocol;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol
{
    public enum ModuleAddressEnum : byte { CPU = 1 }

    public enum WSensorCommandEnum : byte { StartComm = 1 }

    public static class Commands
    {
        public const byte COMM_GET_PARAMS = 19;
        public const byte COMM_SET_PARAMS = 20;
        public const byte WEB_SVR2_COMM = 23;
        public const byte WEB_SVR2_MEAS = 24;
    }

    public static class Consts
    {
        /// <summary>
        /// This is four bytes like every Ondra sub address, since answers are split with a fixed
        /// four-byte sub address field.
        /// </summary>
        public static readonly byte[] ADDRESS_RTC = { 3, 0, 0, 0 };
    }

    public class WebSensor2ProtocolRequest(byte module, byte commandCode, byte[] subAddress, byte[] data)
        : OndraProtocolRequest(module, commandCode, subAddress, data)
    {
        public override byte Tag => 1;
    }

    public class WebSensor2ProtocolResponse : OndraProtocolWithPNResponse
    {
        /// <summary>
        /// The answer must carry this sub address instead of the request's own; when it is null,
        /// the check falls back to the request's sub address.
        /// </summary>
        public WebSensor2ProtocolResponse(byte[] subAddress)
        {
            ExpectedSubAddress = subAddress;
        }
    }
}

namespace Melvitia.CommunicationLibrary.Protocols.OndraProtocols.ULoggerProtocol
{
    public class ULoggerProtocolRequest(byte sender, byte commandCode, byte[] subAddress, byte[] data)
        : OndraProtocolRequest(sender, commandCode, subAddress, data)
    {
        public override byte Tag => 2;
        /// <summary>
        /// The sender is stored as the packet address, so the answer has to echo it in its address
        /// byte.
        /// </summary>
        public byte Sender => Packet.Address;
    }

    public class ULoggerProtocolResponse : OndraProtocolWithPNResponse { }
}

namespace Melvitia.CommunicationLibrary.Protocols.OndraProtocols.MultiloggerProtocol
{
    public enum MultiloggerProtocolCmdGroupEnum : byte { StdCmd }

    public class MultiloggerProtocolRequest(byte address, byte commandCode, byte[] subAddress, byte[] data,
        MultiloggerProtocolCmdGroupEnum group)
        : OndraProtocolRequest(address, commandCode, subAddress, data)
    {
        public override byte Tag => 5;
        /// <summary>
        /// The group byte follows the tag, so the Ondra answer decoder expects it first in the body
        /// and reads every later field one byte further on.
        /// </summary>
        public override byte[] Prefix => [Tag, (byte)group];
    }

    public class MultiloggerProtocolResponse : OndraProtocolWithPNResponse { }
}

namespace Melvitia.CommunicationLibrary.Protocols.OndraProtocols.SgxSensorProtocol
{
    public class SgxSensorProtocolRequest(byte address, byte commandCode, byte[] subAddress, byte[] data)
        : OndraProtocolRequest(address, commandCode, subAddress, data)
    {
        public override byte Tag => 7;
    }

    public class SgxSensorProtocolResponse : OndraProtocolWithPNResponse { }
}

namespace Melvitia.CommunicationLibrary.Protocols.OndraProtocols.LoraSensorProtocol
{
    public class LoraSensorProtocolRequest(byte address, byte commandCode, byte[] subAddress, byte[] data)
        : OndraProtocolRequest(address, commandCode, subAddress, data)
    {
        public override byte Tag => 8;
    }

    public class LoraSensorProtocolResponse : OndraProtocolWithPNResponse { }
}

namespace Melvitia.CommunicationLibrary.Protocols.RSLoggerProtocol
{
    public class RSLoggerProtocolRequest(byte commandCode, byte byte1, byte byte2, byte byte3)
        : SimpleProtocolRequest(commandCode, byte1, byte2, byte3)
    {
        public override byte Tag => 4;
    }

    // Answer: command code, data.
    public class RSLoggerProtocolResponse : ProtocolResponse
    {
        public ProtocolPacket Packet { get; private set; }

        /// <summary>
        /// Decode has already required at least two payload bytes, so body[0] exists; the data is
        /// whatever follows the echoed command code and may be empty.
        /// </summary>
        protected override void DecodeBody(ProtocolRequest request, byte[] body)
        {
            Expect(body[0] == ((RSLoggerProtocolRequest)request).CommandCode, "command code");
            Packet = new ProtocolPacket { Data = body[1..] };
        }
    }
}

namespace Melvitia.CommunicationLibrary.Protocols.CommeterProtocol
{
    public class CommeterProtocolRequest(byte byte1, byte byte2, byte byte3)
        : SimpleProtocolRequest(byte1, byte2, byte3)
    {
        public override byte Tag => 6;
    }

    // Answer: data only.
    public class CommeterProtocolResponse : ProtocolResponse
    {
        public ProtocolPacket Packet { get; private set; }

        /// <summary>
        /// Nothing beyond the tag is checked, so any body of at least one byte is taken as data.
        /// </summary>
        protected override void DecodeBody(ProtocolRequest request, byte[] body)
            => Packet = new ProtocolPacket { Data = body };
    }
}

namespace Melvitia.CommunicationLibrary.Protocols.XportFlashProtocol
{
    public class XPortFlashProtocolRequest(Job job, AreaEnum area, byte[] data, VersionEnum version, bool resetAfterWrite)
        : ProtocolRequest
    {
        public Job Job => job;
        public override byte Tag => 3;
        /// <summary>
        /// Null data is sent as no bytes, which leaves a five-byte payload.
        /// </summary>
        public override byte[] ToPayload()
            => [Tag, (byte)job, (byte)area, (byte)version, (byte)(resetAfterWrite ? 1 : 0), .. data ?? []];
    }

    // Answer: job, status (0 = done), data.
    public class XPortFlashProtocolResponse : ProtocolResponse
    {
        public ProtocolPacket Packet { get; private set; }

        protected override void DecodeBody(ProtocolRequest request, byte[] body)
        {
            // The length test runs first, so a one-byte body fails as an unexpected job rather
            // than by indexing past its end.
            Expect(body.Length >= 2 && body[0] == (byte)((XPortFlashProtocolRequest)request).Job, "job");
            // A nonzero status becomes a device error whose response code is that status; for
            // example, status 5 yields DeviceErrorResponseCode 5.
            if (body[1] != 0)
            {
                var ex = DevCommException.Create($"XPort refused the job, status {body[1]}.", DevCommErrorEnum.DeviceError);
                ex.DeviceErrorResponseCode = body[1];
                throw ex;
            }
            Packet = new ProtocolPacket { Data = body[2..] };
        }
    }
}
