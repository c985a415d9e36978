/*
 * Builds and decodes the payload shared by the Ondra-family protocols. A request writes its
 * address, command code, sub address and data after its prefix. The answer decoder skips the
 * echoed group bytes, splits the rest back into a packet, compares the address and then calls
 * Check. The positive/negative variant uses Check to raise device errors and to match the answer
 * against its expectations.
 */
using System;
using System.Linq;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommunicationLibrary.Protocols.OndraProtocols
{
    public class OndraPacket : ProtocolPacket
    {
        public byte Address { get; init; }
        public byte CommandCode { get; init; }
        public byte[] SubAddress { get; init; }
    }

    // Ondra family request: tag, [group], address, command code, sub address (4 bytes), data.
    public abstract class OndraProtocolRequest : ProtocolRequest
    {
        public OndraPacket Packet { get; }
        public virtual byte[] Prefix => [Tag];

        protected OndraProtocolRequest(byte address, byte commandCode, byte[] subAddress, byte[] data)
        {
            // Null data becomes an empty array so that ToPayload can spread it. The sub address
            // must be four bytes, because answers are split that way.
            Packet = new OndraPacket { Address = address, CommandCode = commandCode, SubAddress = subAddress, Data = data ?? [] };
        }

        public override byte[] ToPayload()
            => [.. Prefix, Packet.Address, Packet.CommandCode, .. Packet.SubAddress, .. Packet.Data];
    }

    public class OndraProtocolResponse : ProtocolResponse
    {
        public OndraPacket Packet { get; private set; }

        protected override void DecodeBody(ProtocolRequest request, byte[] body)
        {
            var req = (OndraProtocolRequest)request;
            // The tag is already gone at this point, so groupLength counts only group bytes; with
            // one group byte, the body needs at least 1 + 6 = 7 bytes.
            int groupLength = req.Prefix.Length - 1;
            Expect(body.Length >= groupLength + 6 && body.AsSpan(0, groupLength).SequenceEqual(req.Prefix.AsSpan(1)), "header");
            Packet = new OndraPacket
            {
                Address = body[groupLength],
                CommandCode = body[groupLength + 1],
                SubAddress = body[(groupLength + 2)..(groupLength + 6)],
                Data = body[(groupLength + 6)..],
            };
            // Only the address is compared here, because an error answer alters the command code;
            // Check handles that.
            Expect(Packet.Address == req.Packet.Address, "address");
            Check(req);
        }

        protected virtual void Check(OndraProtocolRequest request)
        { }
    }
}

namespace Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols
{
    public static class OndraProtoConsts
    {
        public static readonly byte[] ADDRESS_ZERO = new byte[4];
    }

    // Ondra answer with a positive/negative flag: an error answer carries command code | 0x80 and one error byte.
    public class OndraProtocolWithPNResponse : OndraProtocolResponse
    {
        public byte? ExpectedCmdCode { get; set; }
        public byte[] ExpectedSubAddress { get; set; }
        /// <summary>
        /// Null accepts any data length. Otherwise the length must equal this value or one of the
        /// alternatives, and the alternatives are ignored while this is null.
        /// </summary>
        public int? ExpectedDataLength { get; set; }
        public int[] AlternativeExpectedDataLengths { get; set; } = [];
        public bool IsError { get; private set; }
        public byte Error { get; private set; }

        protected override void Check(OndraProtocolRequest request)
        {
            // For example, command 0x13 answered with 0x93 is an error; the first data byte, or 0
            // if there is none, becomes Error and the exception's code.
            IsError = Packet.CommandCode == (request.Packet.CommandCode | 0x80);
            if (IsError)
            {
                Error = Packet.Data.FirstOrDefault();
                var ex = DevCommException.Create($"Device error answer 0x{Error:x2} to command 0x{request.Packet.CommandCode:x2}.",
                    DevCommErrorEnum.DeviceError);
                ex.DeviceErrorResponseCode = Error;
                throw ex;
            }
            // This runs only after the error case, so an error answer never fails as a wrong
            // command code.
            Expect(Packet.CommandCode == (ExpectedCmdCode ?? request.Packet.CommandCode), "command code");
            Expect(Packet.SubAddress.SequenceEqual(ExpectedSubAddress ?? request.Packet.SubAddress), "sub address");
            Expect(ExpectedDataLength == null || Packet.Data.Length == ExpectedDataLength
                || AlternativeExpectedDataLengths.Contains(Packet.Data.Length), "data length");
        }
    }
}
