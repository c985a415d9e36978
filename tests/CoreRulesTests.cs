using System.Net;
using System.Net.Sockets;
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommService.Logic;
using Melvitia.CommService.Logic.Engines;
using Melvitia.CommService.Logic.OperationThreads;
using Melvitia.CommService.Logic.OperationThreads.Common;
using Melvitia.CommService.Logic.OperationThreads.WebSensor2;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.DeviceIdentification;
using Melvitia.DeviceStandIn;
using Melvitia.Exceptions.DevComm;
using Xunit;
using static Melvitia.CommService.Tests.Service;
using Frame = Melvitia.CommunicationLibrary.Protocols.Frame;
using Program = Melvitia.CommService.Logic.Program;

namespace Melvitia.CommService.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Frame_ChecksumGuardsThePayload()
    {
        byte[] frame = Frame.Wrap([1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, Frame.Read(new MemoryStream(frame)));
        // Raising one byte after wrapping leaves the stored checksum stale, so Read must throw
        // InvalidCrc rather than return the altered data.
        frame[4]++;
        var ex = Assert.Throws<DevCommException>(() => Frame.Read(new MemoryStream(frame)));
        Assert.Equal(DevCommErrorEnum.InvalidCrc, ex.Error);
    }

    /// <summary>
    /// The request is built from the same zero values with an expected data length of 1, and each
    /// answer must be refused as InvalidResponse. Among themselves the answers differ in the first
    /// byte, the third byte, byte 6 and their length of 8, 9 or 10 bytes.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 1, 2, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 1, 1, 1, 0, 0, 0, 1, 0 })]
    [InlineData(new byte[] { 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new byte[] { 2, 1, 1, 0, 0, 0, 0, 0 })]
    public void Response_NotMatchingTheRequestIsInvalid(byte[] answer)
    {
        var request = new WebSensor2ProtocolRequest(1, 1, [0, 0, 0, 0], []);
        var response = new WebSensor2ProtocolResponse([0, 0, 0, 0]) { ExpectedDataLength = 1 };
        var ex = Assert.Throws<DevCommException>(() => response.Decode(request, answer));
        Assert.Equal(DevCommErrorEnum.InvalidResponse, ex.Error);
    }

    [Fact]
    public void RtcAndSerialNumber_AreBcd()
    {
        var rtc = new byte[7];
        // Each field goes into one byte as two decimal digits, seconds first. So 13:45:59 gives
        // 0x59, 0x45, 0x13, and 17 March 2024 gives 0x17, 0x03, 0x24 after a fourth byte that
        // precedes the date.
        WriteRTCHelper.PrepareWriteRtcData(new DateTime(2024, 3, 17, 13, 45, 59), rtc);
        Assert.Equal(new byte[] { 0x59, 0x45, 0x13, 0x07, 0x17, 0x03, 0x24 }, rtc);
        // Decoding the same seven bytes, padded with two zero bytes, must give back the same
        // DateTime, so encoding and decoding agree.
        Assert.Equal(new DateTime(2024, 3, 17, 13, 45, 59), new WebSensor2ReadFromRtcResponseData([.. rtc, 0, 0]).DtDevice);
        Assert.Equal(12345678, Melvitia.Utils.ConvertUtils.Numerics.BcdSnToInt([0, 0x12, 0x34, 0x56, 0x78], 1));
    }

    [Fact]
    public void DeviceErrorAnswer_FailsTheOperationWithTheDevicesCode()
    {
        using var service = new Service(new WebSensor2Device(12345678, "admin", "secret"));
        Assert.StartsWith("DeviceError: Device error answer 0xb1",
            service.Failed($"WebSensor2ReadChannelInfo {{\"ChannelIdx\":9,{CREDENTIALS}}}"));
    }

    [Fact]
    public void StartComm_RefusesADeviceWithAnotherSerialNumber()
    {
        // The service is told to expect serial number 1 while the device reports 12345678, so the
        // StartComm run before the operation must refuse the device.
        using var service = new Service(new WebSensor2Device(12345678, "admin", ""), serialNumber: 1);
        Assert.StartsWith("WebSensor2WrongSerialNumber", service.Failed("WebSensor2ReadFromRtc {}"));
    }

    [Fact]
    public void WriteConfiguration_RefusesADeviceNotInPcMode()
    {
        using var service = new Service(new WebSensor2Device(12345678, "admin", ""));
        // Writing the configuration without first entering PC setup mode through
        // WebSensor2KeepEditConfFromPcMode must fail.
        Assert.StartsWith("DeviceNotInPCSetupMode", service.Failed("WebSensor2WriteConfiguration {\"SectionsMask\":\"General\"}"));
    }

    [Fact]
    public void UnknownOperationAndBadJson_PrintOneLineAndTheServiceReadsOn()
    {
        using var service = new Service(new WebSensor2Device(12345678, "admin", ""));
        // Do is used here because these answers do not follow the id, status and data form that Ok
        // and Failed split. The Ping afterwards proves the service still reads and answers lines.
        Assert.StartsWith("Unknown operation", service.Do("WebSensor2Fly"));
        Assert.StartsWith("Bad request data", service.Do("WebSensor2ReadChannelInfo {\"ChannelIdx\":"));
        service.Ok("WebSensor2Ping");
    }

    [Fact]
    public void NoDeviceListening_AutodetectPingFails()
    {
        // Binding to port 0 lets the system pick a free port, and stopping the listener leaves
        // that port with no listener for the autodetect to reach.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var output = new StringWriter();
        // Run gets the single request line and a null expected serial number. The StringReader
        // then reports end of input, which ends Run, so the whole output can be checked
        // afterwards.
        Program.Run(new StringReader("AutodetectPing"), output, $"127.0.0.1:{port}", null);
        Assert.Contains("FAILED ERR_UNABLE_TO_DETECT_CONNECTED_DEVICE", output.ToString());
    }

    /// <summary>
    /// Turning off the automatic StartComm sends the channel-info command before any login.
    /// </summary>
    private class ReadChannelInfoWithoutStartComm(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : WebSensor2ReadChannelInfoOpThread(operationId, cmdsTable, device)
    {
        protected override bool IsAutoStartCommNeeded() => false;
    }

    /// <summary>
    /// Same as above for probe detection, so its first command also goes out without a login.
    /// </summary>
    private class DetectProbesWithoutStartComm(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : WebSensor2DetectProbesOpThread(operationId, cmdsTable, device)
    {
        protected override bool IsAutoStartCommNeeded() => false;
    }

    // Runs one op thread that skips StartComm, so its first command meets the device's login-required answer.
    private static Operations.Operation RunWithoutStartComm(WebSensor2Device device, OpRequestData requestData,
        Func<uint, CmdsTable, DeviceIdent, OpThreadBase> createOpThread)
    {
        using var server = new DeviceServer(device);
        var cmdsTable = new CmdsTable();
        var engine = new CommEngine(cmdsTable);
        // The engine shares cmdsTable with the op thread and is started before the op thread is
        // created.
        engine.Start();
        var deviceIdent = new DeviceIdent { ConnIdent = new ConnectionIdentTcpIp { Host = "127.0.0.1", Port = server.Port } };
        // Registering first gives the id that the op thread works under and that Get reads back at
        // the end.
        uint operationId = Operations.Instance.Register(deviceIdent, requestData);
        // The op thread is joined before the engine is terminated, so the operation read back
        // holds its final response data or exception.
        createOpThread(operationId, cmdsTable, deviceIdent).Join();
        engine.Terminate();
        return Operations.Instance.Get(operationId);
    }

    [Fact]
    public void LoginRequiredAnswer_LogsInAndRepeatsTheCommand()
    {
        var device = new WebSensor2Device(12345678, "admin", "secret");
        var requestData = new WebSensor2ReadChannelInfoRequestData
        {
            ChannelIdx = 2,
            SecureCommCredentials = new SecureCommCredentials { Username = "admin", Password = "secret" },
        };
        // The command meets the login-required answer. The op thread must log in with the
        // credentials and repeat the command, ending with no exception and with the data of
        // channel 2.
        var op = RunWithoutStartComm(device, requestData, (id, table, ident) => new ReadChannelInfoWithoutStartComm(id, table, ident));

        Assert.Null(op.Exception);
        Assert.Equal(device.ChannelInfo(2), ((WebSensor2ReadChannelInfoResponseData)op.ResponseData).Data);
    }

    [Fact]
    public void LoginRequiredAnswer_WithWrongCredentials_FailsAndEndsTheOperation()
    {
        var requestData = new WebSensor2DetectProbesRequestData
        {
            SecureCommCredentials = new SecureCommCredentials { Username = "admin", Password = "guess" },
        };
        // With the password guess the login is refused. The device code 0xBC must become the
        // operation's exception, and the operation must be marked done.
        var op = RunWithoutStartComm(new WebSensor2Device(12345678, "admin", "secret"), requestData,
            (id, table, ident) => new DetectProbesWithoutStartComm(id, table, ident));

        Assert.Equal((byte)0xBC, ((DevCommException)op.Exception).DeviceErrorResponseCode);
        Assert.True(op.Done);
    }

    [Fact]
    public void ConfMemoryMap_EepromReadsCoverTheStoredImageAndWritesGoToVirtualRam()
    {
        var reads = WebS2ConfMemHelper.GetListOfReadsFromEeprom(WebS2ConfSection.All);
        Assert.Equal(WebSensor2Device.EepromSize, reads.Sum(r => r.size));
        Assert.All(reads, r => Assert.True(r.size <= WebS2ConfMemHelper.MaxChunkSize && r.pages * WebS2ConfMemHelper.PageSize == r.size && r.EepromAddr == (0x01 << 24 | r.SwAddr)));
        var writes = WebS2ConfMemHelper.GetListOfWrites(WebS2ConfSection.CC);
        // The CC section goes to virtual RAM in writes totalling 768 bytes, starting at 6656 with
        // 0x02 in the top byte. WebSensor2Tests checks the same range, 6656 to 7424, of the
        // device's Vram.
        Assert.Equal(768, writes.Sum(w => w.size));
        Assert.Equal(0x02 << 24 | 6656, writes[0].VirtRamAddr);
    }
}
