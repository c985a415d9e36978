/*
 * Pings a ULogger and logs in when the ping answer asks for it, sending a SHA-1 of the device's NB
 * followed by the UTF-8 password. The op thread itself only reports the last start-comm answer.
 * PingWithLogin wraps the work in a tightly coupled command whose handler runs
 * PingWithLoginInternal with the general command function it is handed. It waits through a
 * callback, then copies out what the handler captured. The two return in opposite senses:
 * PingWithLoginInternal returns true on success, while PingWithLogin returns false on success.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.ULogger;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.ULoggerProtocol;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommService.Logic.OperationThreads.ULogger;

public class ULoggerPingOpThread : ULoggerOpThread
{
    public delegate Command CreateCmdExpectedSameCmdCodeAndSubAddressInResponseDelegate(byte commandCode, byte[] subAddress,
        byte[] data, int expectedResponseDataLength);

    private const byte LOGIN_CMD = 3;

    public ULoggerPingOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    /// <summary>
    /// A ping needs no request data, so null is allowed.
    /// </summary>
    protected override bool CanOpRequestDataBeNull() => true;
    protected override string GetThreadName() => "ULoggerPing";
    protected override void Body() => SetOpSuccDone(LastStartCommResponseData);

    public static bool PingWithLogin(OpRequestDataWithSecureCommCredentials reqDt,
        CreateStartCommCmdDelegate createStartCommCmd,
        CreateTightlyCoupledHandlerOnlyCmdDelegate createTightlyCoupledHandlerOnlyCmd,
        CreateCmdExpectedSameCmdCodeAndSubAddressInResponseDelegate createCmd,
        WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
        bool setOpToDone,
        out ULoggerPingResponseData respDt,
        out byte sender,
        bool serialNumberEqualityCheckRequested = false,
        int serialNumberForEqualityCheck = 0)
    {
        // These are locals because the handler lambda can't assign out parameters; the handler
        // fills them when it runs.
        ULoggerPingResponseData pingResponseData = null;
        byte pingSender = 0;
        Command cmd = createTightlyCoupledHandlerOnlyCmd();
        cmd.TightlyCoupledHandler = (iCmd, iGeneralCommand) =>
        {
            // A failed ping or login is stored on the command with SetError instead of being
            // thrown from the handler.
            if (!PingWithLoginInternal(reqDt, iGeneralCommand, createStartCommCmd, createCmd,
                    out pingResponseData, out pingSender, out var commException))
                iCmd.SetError(commException);
        };
        // The out values are set to defaults first, so every early return leaves null and 0.
        respDt = null;
        sender = 0;
        if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone) || !cmd.SuccDone)
            return true;

        respDt = pingResponseData;
        sender = pingSender;
        // This check runs only when requested; for example, expecting 1234 but reading 1235 throws
        // ULoggerWrongSerialNumber instead of returning.
        if (serialNumberEqualityCheckRequested && respDt.SerialNumber != serialNumberForEqualityCheck)
            throw DevCommException.Create($"Expected device SN: {serialNumberForEqualityCheck}, detected device SN: {respDt.SerialNumber}",
                DevCommErrorEnum.ULoggerWrongSerialNumber);
        return false;
    }

    public static bool PingWithLoginInternal(OpRequestDataWithSecureCommCredentials requestData,
        Command.GeneralCommandDelegate generalCommand,
        CreateStartCommCmdDelegate createStartCommCmd,
        CreateCmdExpectedSameCmdCodeAndSubAddressInResponseDelegate createCmd,
        out ULoggerPingResponseData pingResponseData,
        out byte sender,
        out Exception commException)
    {
        pingResponseData = null;
        sender = 0;
        commException = null;
        // The start command is the ping; its answer carries the login flag and NB.
        Command cmd = createStartCommCmd();
        try
        {
            generalCommand(cmd.DeviceIdent, cmd.Request, cmd.Response);
            pingResponseData = new ULoggerPingResponseData(((ULoggerProtocolResponse)cmd.Response).Packet.Data);
            sender = ((ULoggerProtocolRequest)cmd.Request).Sender;
            if (!pingResponseData.LoginRequired)
                return true;

            string password = requestData?.SecureCommCredentials?.Password;
            // Login is required but no password was supplied, so the method fails without sending
            // anything more.
            if (password == null)
            {
                commException = DevCommException.Create(DevCommErrorEnum.ERR_REQUIRED_DEVICE_LOGIN_NOT_SUPPLIED);
                return false;
            }
            byte[] login = SHA1.HashData([.. pingResponseData.NB, .. Encoding.UTF8.GetBytes(password)]);
            // The last argument sets the expected answer data length to 0.
            cmd = createCmd(LOGIN_CMD, OndraProtoConsts.ADDRESS_ZERO, login, 0);
            generalCommand(cmd.DeviceIdent, cmd.Request, cmd.Response);
            return true;
        }
        catch (DevCommException e) when (e.DeviceErrorResponseCode == 0xBC)
        {
            commException = DevCommException.Create(e, DevCommErrorEnum.ERR_INVALID_DEVICE_LOGIN_SUPPLIED);
        }
        catch (Exception e)
        {
            commException = e;
        }
        return false;
    }
}
