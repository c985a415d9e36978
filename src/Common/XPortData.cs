/*
 * Requests and replies for reading and writing an XPort configuration area as raw bytes; the write
 * request can also ask for a reset.
 */
using Melvitia.CommunicationLibraryCommon.Protocols.XPortFlashProtocol;

namespace Melvitia.CommService.Common.OperationThreads.XPort;

public class XPortReadConfRequestData : OpRequestData
{
    public AreaEnum Area { get; set; }
}

public class XPortReadConfResponseData : OpResponseData
{
    public byte[] Data { get; set; }
}

public class XPortWriteConfRequestData : OpRequestData
{
    public AreaEnum Area { get; set; }
    public byte[] Data { get; set; }
    public bool ResetRequested { get; set; }
}
