/*
 * Input and output of device autodetection by ping: the request carries a list of device types,
 * and the reply holds the identified device.
 */
using System.Collections.Generic;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.Types;

namespace Melvitia.CommService.Common.OperationThreads.UnknownDevice;

public class AutodetectPingRequestData : OpRequestData
{
    /// <summary>
    /// Starts empty rather than null, so callers can add to it directly.
    /// </summary>
    public List<DevType> OrderAndLimitList { get; set; } = new();
}

public class AutodetectPingResponseData : OpResponseData
{
    public DeviceIdent DevIdent { get; set; }
}
