using Melvitia.DeviceStandIn;
using Xunit;
using static Melvitia.CommService.Tests.Service;

namespace Melvitia.CommService.Tests;

public class ULoggerTests
{
    private readonly ULoggerDevice device = new(12345678, "secret");

    /// <summary>
    /// A null error means the ping must succeed and return the serial. The other two rows leave out
    /// the credentials or give the wrong password, and must fail with the named error.
    /// </summary>
    [Theory]
    [InlineData(CREDENTIALS, null)]
    [InlineData("\"StartCommSNCheckSkipRequested\":false", "ERR_REQUIRED_DEVICE_LOGIN_NOT_SUPPLIED")]
    [InlineData("\"SecureCommCredentials\":{\"Password\":\"guess\"}", "ERR_INVALID_DEVICE_LOGIN_SUPPLIED")]
    public void Ping_LogsInWhenTheDeviceAsks(string requestData, string error)
    {
        using var service = new Service(device);
        // The doubled braces in the interpolated string put requestData inside a JSON object.
        if (error == null)
            Assert.Equal(12345678, service.Ok($"ULoggerPing {{{requestData}}}").GetProperty("SerialNumber").GetInt32());
        else
            Assert.StartsWith(error, service.Failed($"ULoggerPing {{{requestData}}}"));
    }

    [Fact]
    public void ClearCounterAndMinMaxValues_ClearsTheMaskedChannelsOfTheGroup()
    {
        using var service = new Service(device);
        service.Ok("ULoggerClearCounterAndMinMaxValues {\"Switch\":\"ClearCounterAndMinMaxForParamsInUserGroup\"," +
            $"\"ChannelsMask\":\"Bg==\",{CREDENTIALS}}}");
        // Only the entries picked by ChannelsMask are cleared: [0,1] and [0,2] must read zero.
        // Meanwhile [0,0] keeps 1000, and [1,1], under the other first index, keeps 1101.
        Assert.Equal(0, device.Counters[0, 1]);
        Assert.Equal(0, device.Max[0, 2]);
        Assert.Equal(1000, device.Counters[0, 0]);
        Assert.Equal(1101, device.Counters[1, 1]);
        // A Switch given as the number 7 instead of a named value must fail with
        // InvalidOperationException.
        Assert.StartsWith("InvalidOperationException",
            service.Failed($"ULoggerClearCounterAndMinMaxValues {{\"Switch\":7,\"ChannelsMask\":\"AQ==\",{CREDENTIALS}}}"));
    }
}

public class XPortTests
{
    private readonly XPortDevice device = new();

    [Fact]
    public void ReadConfiguration_NeedsRequestData()
    {
        using var service = new Service(device);
        Assert.Equal(device.Area(2), service.Ok("XPortReadConfiguration {\"Area\":\"Channel1\"}").GetProperty("Data").GetBytesFromBase64());
        // Without request data the operation must fail with exactly this message.
        Assert.Equal("InvalidCastException: Operation request data must not be null.", service.Failed("XPortReadConfiguration"));
    }

    [Fact]
    public void WriteConfiguration_WithReset()
    {
        using var service = new Service(device);
        service.Ok("XPortWriteConfiguration {\"Area\":\"Server\",\"Data\":\"AQIDBA==\",\"ResetRequested\":true}");
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, device.Area(1)[..4]);
        Assert.Equal(1, device.ResetCount);
    }

    [Fact]
    public void Reset_ResetsEveryVersion()
    {
        using var service = new Service(device);
        service.Ok("XportReset");
        Assert.Equal(3, device.ResetCount);
    }

    [Fact]
    public void InvalidArea_FailsWithTheDevicesRefusal()
    {
        using var service = new Service(device);
        Assert.StartsWith("DeviceError", service.Failed("XPortReadConfiguration {\"Area\":\"Invalid\"}"));
    }
}

public class AutodetectPingTests
{
    [Theory]
    [InlineData("rslogger")]
    [InlineData("sgxsensor")]
    [InlineData("commeter")]
    [InlineData("multilogger")]
    public void FindsTheConnectedDeviceInTheDefaultOrder(string kind)
    {
        // The last arm builds the multilogger. RSLogger answers its serial query with the serial
        // in BCD plus the firmware word. Commeter answers only the exact four-byte request with 5,
        // 31 and 240 after its tag.
        Device device = kind switch
        {
            "rslogger" => new RSLoggerDevice(87654321),
            "sgxsensor" => new SgxSensorDevice(87654321),
            "commeter" => new CommeterDevice(87654321),
            _ => new MultiloggerDevice(87654321),
        };
        using var service = new Service(device);
        // With no OrderAndLimitList, detection must go through the device kinds in its default
        // order until one of them answers with the serial.
        Assert.Equal(87654321, service.Ok("AutodetectPing").GetProperty("DevIdent").GetProperty("SerialNumber").GetInt32());
    }

    [Fact]
    public void OrderAndLimitList_LimitsTheSearch()
    {
        using var service = new Service(new MultiloggerDevice(11223344));
        // A list holding only MultiLogger limits the search to that kind, which still finds the
        // device.
        Assert.Equal(11223344, service.Ok("AutodetectPing {\"OrderAndLimitList\":[\"MultiLogger\"]}")
            .GetProperty("DevIdent").GetProperty("SerialNumber").GetInt32());
        // A list without the multilogger kind cannot find this device, and the failure text must
        // contain the word related followed by a colon exactly once.
        string failure = service.Failed("AutodetectPing {\"OrderAndLimitList\":[\"CommeterType\",\"B4\"]}");
        Assert.StartsWith("ERR_UNABLE_TO_DETECT_CONNECTED_DEVICE", failure);
        Assert.Single(failure.Split("related:")[1..]);
    }
}
