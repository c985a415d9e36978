using System;
using System.IO;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommunicationLibraryCommon.Protocols
{
    public static class Consts
    {
        public static readonly byte[] DATA_EMPTY = Array.Empty<byte>();
    }
}

namespace Melvitia.CommunicationLibrary.Protocols
{
    // Every protocol travels in one frame: 0x7E, length (2 bytes, little endian), payload, checksum;
    // the bytes after 0x7E, checksum included, sum to zero modulo 256. payload[0] is the protocol tag.
    public static class Frame
    {
        public const byte START = 0x7E;

        /// <summary>
        /// Example: payload [2] gives 7E 01 00 02 FD, because 0x01 + 0x00 + 0x02 + 0xFD = 0x100.
        /// </summary>
        public static byte[] Wrap(byte[] payload)
        {
            var frame = new byte[payload.Length + 4];
            frame[0] = START;
            // The length field holds 16 bits, so the payload must stay below 65536 bytes. Higher
            // bits are dropped.
            frame[1] = (byte)payload.Length;
            frame[2] = (byte)(payload.Length >> 8);
            payload.CopyTo(frame, 3);
            byte sum = 0;
            // The sum covers both length bytes and the payload. It skips the start byte and the
            // checksum slot.
            for (int i = 1; i < frame.Length - 1; i++)
                sum += frame[i];
            frame[^1] = (byte)-sum;
            return frame;
        }

        public static byte[] Read(Stream stream)
        {
            if (ReadExactly(stream, 1)[0] != START)
                throw DevCommException.Create("Frame does not start with 0x7E.", DevCommErrorEnum.InvalidResponse);
            byte[] len = ReadExactly(stream, 2);
            // This reads the payload plus the trailing checksum byte.
            byte[] rest = ReadExactly(stream, (len[0] | len[1] << 8) + 1);
            // The length bytes count towards the sum, as in Wrap.
            byte sum = (byte)(len[0] + len[1]);
            foreach (byte b in rest)
                sum += b;
            if (sum != 0)
                throw DevCommException.Create(DevCommErrorEnum.InvalidCrc);
            // The checksum byte is removed. A zero length gives an empty payload, which Decode
            // then rejects.
            return rest[..^1];
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Stream.ReadExactly throws EndOfStreamException if the stream ends first.
            stream.ReadExactly(buffer);
            return buffer;
        }
    }

    public class ProtocolPacket
    {
        public byte[] Data { get; init; } = Array.Empty<byte>();
    }

    public abstract class ProtocolRequest
    {
        public abstract byte Tag { get; }
        public abstract byte[] ToPayload();
    }

    public abstract class ProtocolResponse
    {
        // Takes the answer payload (tag first) to the request; throws DevCommException when it does not fit.
        public void Decode(ProtocolRequest request, byte[] payload)
        {
            // A payload needs the tag plus at least one body byte.
            if (payload.Length < 2 || payload[0] != request.Tag)
                throw DevCommException.Create("Answer of another protocol.", DevCommErrorEnum.InvalidResponse);
            DecodeBody(request, payload[1..]);
        }

        protected abstract void DecodeBody(ProtocolRequest request, byte[] body);

        protected static void Expect(bool condition, string what)
        {
            if (!condition)
                throw DevCommException.Create($"Unexpected answer: {what}.", DevCommErrorEnum.InvalidResponse);
        }
    }

    // Requests that are the tag followed by a few plain bytes, the first being the command code.
    public abstract class SimpleProtocolRequest : ProtocolRequest
    {
        private readonly byte[] body;

        protected SimpleProtocolRequest(params byte[] body)
        {
            this.body = body;
        }

        /// <summary>
        /// The first plain byte is the command code, so the body must not be empty.
        /// </summary>
        public byte CommandCode => body[0];
        public override byte[] ToPayload() => [Tag, .. body];
    }
}
