/*
 * Request and reply types for WebSensor2 operations. Ping and RTC replies decode fields at fixed
 * offsets in the raw reply bytes, and the other replies keep the raw bytes. Compound requests and
 * replies nest the read-configuration, RTC and channel-info types.
 */
using System;
using System.Buffers.Binary;
using Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;

namespace Melvitia.CommService.Common.OperationThreads.WebSensor2;

public class WebSensor2RequestData : OpRequestDataWithSecureCommCredentials { }

/// <summary>
/// Reply layout: serial at bytes 0–3 (big-endian), FW at 4–7, NConf at 8, setup act at 9,
/// secure-comm flag at 10 and NB at 11–26. The array therefore needs at least 27 bytes.
/// </summary>
public class WebSensor2PingResponseData(byte[] data) : OpResponseData
{
    public int SerialNumber => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(0, 4));
    public ArraySegment<byte> FW => new(data, 4, 4);
    public byte NConf => data[8];
    /// <summary>
    /// Only 1 and 2 are known codes; 0 and any other value read as Unspecified.
    /// </summary>
    public SetupActEnum WhatSetupActSays => data[9] switch
    {
        1 => SetupActEnum.PCSetupActive,
        2 => SetupActEnum.Flashing,
        _ => SetupActEnum.Unspecified,
    };
    public bool SecureCommRequested => data[10] != 0;
    public ArraySegment<byte> NB => new(data, 11, 16);
}

public class WebSensor2LoginRequestData : WebSensor2RequestData { }

public class WebSensor2LoginResponseData : OpResponseData
{
    public byte LogUser { get; set; }
    public byte UserR { get; set; }
}

public class WebSensor2DetectProbesRequestData : WebSensor2RequestData
{
    public enum ADModeEnum { Mode1868Hz, Mode10Hz }

    public ADModeEnum ADMode { get; set; }
}

public class WebSensor2KeepEditConfFromPcModeRequestData : WebSensor2RequestData
{
    public bool ReadConfNoMatterNConfEquals { get; set; }
    public byte NConf { get; set; }
    /// <summary>
    /// A public field created up front, so the nested read-configuration request exists without
    /// being set.
    /// </summary>
    public WebSensor2ReadConfRequestData readConfRequestData = new();
}

public class WebSensor2KeepEditConfFromPcModeResponseData : OpResponseData
{
    public byte NConf { get; set; }
    public WebSensor2ReadConfResponseData readConfResponseData;
}

public class WebSensor2ReadConfRequestData : WebSensor2RequestData
{
    public WebS2ConfSection SectionsMask { get; set; }
    public bool ReadFromRtcRequested { get; set; }
    public bool ReadAllChannelsInfoRequested { get; set; }
}

/// <summary>
/// The constructor arguments are exposed as given; the arrays are the caller's, not copies.
/// </summary>
public class WebSensor2ReadConfResponseData(byte nConf, byte[] confData, byte[] fw) : OpResponseData
{
    public byte NConf => nConf;
    public byte[] ConfData => confData;
    public byte[] FW => fw;
    public WebSensor2ReadFromRtcResponseData ReadFromRtcResponseData { get; set; }
    public WebSensor2ReadChannelInfoResponseData[] AllChannelsInfoData { get; set; }
}

public class WebSensor2ReadChannelInfoRequestData : WebSensor2RequestData
{
    public byte ChannelIdx { get; set; }
}

public class WebSensor2ReadChannelInfoResponseData(byte[] data) : OpResponseData
{
    public byte[] Data => data;
}

public class WebSensor2ReadCurrentDevStatesResponseData(byte[] data) : OpResponseData
{
    public byte[] Data => data;
    public WebSensor2PingResponseData PingResponseData { get; set; }
}

public class WebSensor2ReadCurrentMeasuredDataRequestData : WebSensor2RequestData
{
    public bool BasicVariantRequested { get; set; }
}

public class WebSensor2ReadCurrentMeasuredDataResponseData(byte[] data, bool basicVariant) : OpResponseData
{
    public byte[] Data => data;
    public bool BasicVariant => basicVariant;
}

public class WebSensor2ReadFromRtcResponseData(byte[] data) : OpResponseData
{
    /// <summary>
    /// Byte 6 holds the year since 2000, byte 5 the month, 4 the day, 2 the hours, 1 the minutes
    /// and 0 the seconds; byte 3 is not read. For example, byte 5 = 0x11 reads as month 11.
    /// </summary>
    public DateTime DtDevice => new(2000 + Bcd(6), Bcd(5), Bcd(4), Bcd(2), Bcd(1), Bcd(0));

    /// <summary>
    /// Converts packed BCD to int: 0x59 gives 5*10+9 = 59. Nibbles above 9 are not rejected here,
    /// and an out-of-range field makes the DateTime constructor throw ArgumentOutOfRangeException.
    /// </summary>
    private int Bcd(int i) => (data[i] >> 4) * 10 + (data[i] & 0x0F);
}

public class WebSensor2WriteToRtcRequestData : WebSensor2RequestData
{
    public DateTime DtDevice { get; set; }
    public DateTime DtCommService { get; set; }
}

public class WebSensor2WriteConfRequestData : WebSensor2RequestData
{
    public WebS2ConfSection SectionsMask { get; set; }
    public byte[] ConfData { get; set; }
    public bool WriteToRTCRequested { get; set; }
    public WebSensor2WriteToRtcRequestData WriteToRtcData { get; set; }
}
