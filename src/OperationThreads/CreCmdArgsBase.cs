/*
 * Holds a command code and copies of its address and data bytes for building a device command,
 * with missing address or data taken from one shared TDefs instance per argument type; the longest
 * constructor also records the response expected back, reusing the same command code.
 */
namespace Melvitia.CommService.Logic.OperationThreads;

public class CreCmdArgsBase<TDefs> where TDefs : CreCmdArgsBase<TDefs>.IDefs, new()
{
    /// <summary>
    /// Created once per closed generic type; the one- and two-argument constructors read DefAddress
    /// and DefData from it.
    /// </summary>
    public static readonly TDefs Defs = new();

    public interface IDefs
    {
        byte[] DefAddress { get; }
        byte[] DefData { get; }
    }

    public byte CommandCode { get; }
    public byte[] Address { get; }
    public byte[] Data { get; }

    public record ExpectedResponseArgs(byte CommandCode, byte[] Address, int DataLength);
    public ExpectedResponseArgs? ExpectedResponse { get; }

    public CreCmdArgsBase(byte commandCode)
        : this(commandCode, Defs.DefAddress)
    { }
    public CreCmdArgsBase(byte commandCode, byte[] address)
        : this(commandCode, address, Defs.DefData)
    { }
    public CreCmdArgsBase(byte commandCode, byte[] address, byte[] data)
    {
        CommandCode = commandCode;
        // Cloning the arrays means later changes to the caller's buffers do not alter these
        // arguments.
        Address = (byte[])address.Clone();
        Data = (byte[])data.Clone();
    }
    public CreCmdArgsBase(byte commandCode, byte[] address, byte[] data, byte[] expRespAddress, int expRespDataLen)
        : this(commandCode, address, data)
    {
        ExpectedResponse = new ExpectedResponseArgs(commandCode, expRespAddress, expRespDataLen);
    }
}
