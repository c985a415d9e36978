/*
 * Runs each WebSensor2 operation through Service against a WebSensor2Device with serial 12345678,
 * user admin and password secret, which xUnit builds anew for each test. Some tests set device
 * state such as Password or Clock before the service starts. Most read the device back afterwards
 * (Eeprom, Vram, SetupAct, NConf, LastAdMode) to check what reached it. The last two tests follow
 * PC setup mode: WebSensor2KeepEditConfFromPcMode reads the configuration and leaves SetupAct at
 * 1. That mode then ends either through a WebSensor2WriteConfiguration naming the keep operation
 * as its ancestor, or when the service shuts down.
 */
using System.Text.Json;
using Melvitia.DeviceStandIn;
using Xunit;
using static Melvitia.CommService.Tests.Service;

namespace Melvitia.CommService.Tests;

public class WebSensor2Tests
{
    private readonly WebSensor2Device device = new(12345678, "admin", "secret");

    [Fact]
    public void Ping()
    {
        using var service = new Service(device);
        // Ping needs no credentials, and its answer must carry the serial with SecureCommRequested
        // set for this device.
        var ping = service.Ok("WebSensor2Ping");
        Assert.Equal(12345678, ping.GetProperty("SerialNumber").GetInt32());
        Assert.True(ping.GetProperty("SecureCommRequested").GetBoolean());
    }

    /// <summary>
    /// A device password of secret with correct credentials logs in as UserR 3. A wrong password or
    /// missing credentials fail with their own errors. A device with an empty password answers
    /// AlreadyLoggedIn even to correct credentials.
    /// </summary>
    [Theory]
    [InlineData("secret", CREDENTIALS, null)]
    [InlineData("secret", "\"SecureCommCredentials\":{\"Username\":\"admin\",\"Password\":\"guess\"}", "WebSensor2WrongLoginCredentials")]
    [InlineData("secret", "\"StartCommSNCheckSkipRequested\":false", "WebSensor2SecureCommCredentialsMissing")]
    [InlineData("", CREDENTIALS, "AlreadyLoggedIn")]
    public void Login(string devicePassword, string requestData, string error)
    {
        // Password is changed before the service starts, so the whole run sees the new value.
        device.Password = devicePassword;
        using var service = new Service(device);
        if (error == null)
            Assert.Equal(3, service.Ok($"WebSensor2Login {{{requestData}}}").GetProperty("UserR").GetInt32());
        else
            Assert.StartsWith(error, service.Failed($"WebSensor2Login {{{requestData}}}"));
    }

    [Fact]
    public void ReadChannelInfo()
    {
        using var service = new Service(device);
        var info = service.Ok($"WebSensor2ReadChannelInfo {{\"ChannelIdx\":3,{CREDENTIALS}}}");
        Assert.Equal(device.ChannelInfo(3), info.GetProperty("Data").GetBytesFromBase64());
    }

    [Fact]
    public void DetectProbes()
    {
        using var service = new Service(device);
        // The ADMode name Mode10Hz must reach the device as mode value 1.
        service.Ok($"WebSensor2DetectProbes {{\"ADMode\":\"Mode10Hz\",{CREDENTIALS}}}");
        Assert.Equal(1, device.LastAdMode);
    }

    [Fact]
    public void ReadConfiguration_ReadsEepromSectionsClockAndAllChannels()
    {
        device.Clock = new DateTime(2031, 5, 6, 7, 8, 9);
        using var service = new Service(device);
        var conf = service.Ok("WebSensor2ReadConfiguration {\"SectionsMask\":\"General, Channels\",\"ReadFromRtcRequested\":true," +
            $"\"ReadAllChannelsInfoRequested\":true,{CREDENTIALS}}}");
        Assert.Equal(device.Eeprom[..2560], conf.GetProperty("ConfData").GetBytesFromBase64()[..2560]);
        // The year 2031 from the Clock set above must come back in ReadFromRtcResponseData, since
        // ReadFromRtcRequested is set.
        Assert.Equal(2031, conf.GetProperty("ReadFromRtcResponseData").GetProperty("DtDevice").GetDateTime().Year);
        // Index 7 means at least eight channel infos came back, and each must match the device's
        // own data for that channel.
        Assert.Equal(device.ChannelInfo(7), conf.GetProperty("AllChannelsInfoData")[7].GetProperty("Data").GetBytesFromBase64());
    }

    [Fact]
    public void ReadCurrentDevStates()
    {
        using var service = new Service(device);
        var states = service.Ok($"WebSensor2ReadCurrentDevStates {{{CREDENTIALS}}}");
        Assert.Equal(134, states.GetProperty("Data").GetBytesFromBase64().Length);
        Assert.Equal(12345678, states.GetProperty("PingResponseData").GetProperty("SerialNumber").GetInt32());
    }

    [Fact]
    public void ReadCurrentMeasuredData_BasicAndFullVariant()
    {
        using var service = new Service(device);
        // The basic variant must return 120 bytes and the full variant 216, so the flag changes
        // which data is read.
        Assert.Equal(120, service.Ok($"WebSensor2ReadCurrentMeasuredData {{\"BasicVariantRequested\":true,{CREDENTIALS}}}")
            .GetProperty("Data").GetBytesFromBase64().Length);
        Assert.Equal(216, service.Ok($"WebSensor2ReadCurrentMeasuredData {{{CREDENTIALS}}}")
            .GetProperty("Data").GetBytesFromBase64().Length);
    }

    [Fact]
    public void ReadFromRtc()
    {
        device.Clock = new DateTime(2031, 5, 6, 7, 8, 9);
        using var service = new Service(device);
        var rtc = service.Ok($"WebSensor2ReadFromRtc {{{CREDENTIALS}}}");
        // Duration takes the absolute difference, so the device time may lie up to 3 seconds on
        // either side of the Clock value.
        Assert.True((rtc.GetProperty("DtDevice").GetDateTime() - new DateTime(2031, 5, 6, 7, 8, 9)).Duration() < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void WriteToRtc()
    {
        using var service = new Service(device);
        // DtCommService carries the host's current time in the sortable s format, and the device
        // clock must end within 3 seconds of DtDevice.
        service.Ok($"WebSensor2WriteToRtc {{\"DtDevice\":\"2030-01-02T03:04:05\",\"DtCommService\":\"{DateTime.Now:s}\",{CREDENTIALS}}}");
        Assert.True((device.Clock - new DateTime(2030, 1, 2, 3, 4, 5)).Duration() < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void KeepEditConfFromPcMode_ThenWriteConfiguration_StoresTheEditAndLeavesPcMode()
    {
        using var service = new Service(device);
        // Do is used instead of Ok because the operation id in the first field is needed later as
        // AncestorOperationId.
        string[] keep = service.Do("WebSensor2KeepEditConfFromPcMode {\"ReadConfNoMatterNConfEquals\":true," +
            $"\"readConfRequestData\":{{\"SectionsMask\":\"General, CC\"}},{CREDENTIALS}}}").Split(' ', 3);
        Assert.Equal("OK", keep[1]);
        // SetupAct 1 shows that the device is now in PC setup mode.
        Assert.Equal(1, device.SetupAct);
        byte[] conf = JsonDocument.Parse(keep[2]).RootElement
            .GetProperty("readConfResponseData").GetProperty("ConfData").GetBytesFromBase64();
        // Bytes 6656 to 7424 are the 768-byte CC range that CoreRulesTests maps to virtual RAM,
        // and they must match the device's Vram.
        Assert.Equal(device.Vram[6656..7424], conf[6656..7424]);

        // One byte in the General part and one in the CC part are changed, so the write can be
        // traced into both the EEPROM and virtual RAM.
        conf[0] = 0xAA;
        conf[6656] = 0x55;
        // The write names the keep operation as its ancestor. Afterwards the CC byte must be in
        // Vram and SetupAct must be back at 0.
        service.Ok($"WebSensor2WriteConfiguration {{\"AncestorOperationId\":{keep[0]},\"SectionsMask\":\"General, CC\"," +
            $"\"ConfData\":\"{Convert.ToBase64String(conf)}\",{CREDENTIALS}}}");
        Assert.Equal(0x55, device.Vram[6656]);
        Assert.Equal(0, device.SetupAct);
        // A fresh read must show 0xAA as the first General byte and NConf 2. That is one more than
        // the 1 the last test finds when nothing is written.
        var read = service.Ok($"WebSensor2ReadConfiguration {{\"SectionsMask\":\"General\",{CREDENTIALS}}}");
        Assert.Equal(0xAA, read.GetProperty("ConfData").GetBytesFromBase64()[0]);
        Assert.Equal(2, read.GetProperty("NConf").GetInt32());
    }

    [Fact]
    public void KeepEditConfFromPcMode_LeavesPcModeWhenTheOperationEnds()
    {
        // The using block ends the service before the asserts, closing the kept operation without
        // a write. SetupAct must therefore return to 0, and NConf must stay 1.
        using (var service = new Service(device))
            service.Ok($"WebSensor2KeepEditConfFromPcMode {{\"readConfRequestData\":{{\"SectionsMask\":\"General\"}},{CREDENTIALS}}}");
        Assert.Equal(0, device.SetupAct);
        Assert.Equal(1, device.NConf);
    }
}
