/*
 * Base for WebSensor2 operations. It starts communication with a ping-with-login that uses the
 * request's credentials and keeps the ping response. It builds CPU-module commands from
 * CreCmdArgs. Each command without a handler gets one that, on device error response code 0xBC,
 * repeats the ping-with-login and then runs the same request again through the general command
 * delegate.
 */
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.Exceptions.DevComm;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2;

public abstract class WebSensor2OpThread : OpThreadBase
{
    public delegate Command CreCmdDelegate(CreCmdArgs args);

    public WebSensor2OpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : base(operationId, cmdsTable, device)
    { }

    protected WebSensor2PingResponseData LastStartCommRespData { get; private set; }
    protected override bool StartComm()
        => StartComm(true);
    /// <summary>
    /// Returns true when PingWithLogin signals a stop; otherwise it stores the ping response and
    /// returns Terminated. The serial-number check is skipped only when the request data sets
    /// StartCommSNCheckSkipRequested to true, and an unknown serial number is passed as -1.
    /// </summary>
    protected bool StartComm(bool setOpToDone)
    {
        if (WebSensor2PingOpThread.PingWithLogin((OpRequestDataWithSecureCommCredentials)requestData,
            CreateStartCommCmd, CreateTightlyCoupledHandlerOnlyCmd, CreCmd, WaitUntilCmdDoneWithSetErrorToOperation, setOpToDone,
            out WebSensor2PingResponseData respData, out _, requestData?.StartCommSNCheckSkipRequested != true, DeviceIdent.SerialNumber ?? -1))
            return true;

        LastStartCommRespData = respData;

        return Terminated;
    }

    /// <summary>
    /// Zero address and default data, with an expected reply at the zero address carrying 87 data
    /// bytes.
    /// </summary>
    protected Command CreateStartCommCmd()
        => CreCmd(new(commandCode: (byte)WSensorCommandEnum.StartComm, address: OndraProtoConsts.ADDRESS_ZERO, data: CreCmdArgs.Defs.DefData, OndraProtoConsts.ADDRESS_ZERO, 87));
    protected Command CreateTightlyCoupledHandlerOnlyCmd()
        => new(OperationId, DeviceIdent, null, null, true);
    protected override Type GetOpRequestDataType()
        => typeof(WebSensor2RequestData);

    protected override void PrepareCmdBeforeCmdsTablePush(Command cmd)
    {
        // A handler that is already set is kept and not replaced.
        if (cmd.TightlyCoupledHandler != null)
            return;

        cmd.TightlyCoupledHandler = (iCmd, iGeneralCommand) =>
        {
            if (iCmd.SuccDone)
                return;
            if (iCmd.CommException is not DevCommException dex)
                return;
            // Only failed commands whose DevCommException is a device error with response code
            // 0xBC go on to re-login; every other case keeps its error as it is.
            if (dex.Error != DevCommErrorEnum.DeviceError || dex.DeviceErrorResponseCode != 0xBC)
                return;

            if (!WebSensor2PingOpThread.PingWithLoginInternal((OpRequestDataWithSecureCommCredentials)requestData, iGeneralCommand,
                CreateStartCommCmd, CreCmd,
                out _, out _, out Exception? exc))
            {
                // If re-login fails, a connection-id timeout or CRC error replaces the command's
                // error while wrapping the original; any other DevCommException is attached to the
                // original, and the cast there holds because of the earlier check.
                if (exc is DevCommException dex1)
                {
                    if (dex1.Error == DevCommErrorEnum.ConnectionIdRetrievalTransferTimeout)
                    {
                        iCmd.SetError(DevCommException.Create(iCmd.CommException!, DevCommErrorEnum.ConnectionIdRetrievalTransferTimeout));
                    }
                    else if (dex1.Error == DevCommErrorEnum.ConnectionIdRetrievalInvalidCrc)
                    {
                        iCmd.SetError(DevCommException.Create(iCmd.CommException!, DevCommErrorEnum.ConnectionIdRetrievalInvalidCrc));
                    }
                    else
                        ((DevCommException)iCmd.CommException!).AddRelatedException(dex1);
                }
                return;
            }

            // Re-login worked, so the old error is cleared before the command runs again.
            iCmd.ResetError();
            iGeneralCommand(iCmd.DeviceIdent, iCmd.Request, iCmd.Response);
        };
    }

    protected Command CreCmd(CreCmdArgs args)
    {
        // The response is created with the same address as the request.
        Command cmd = new(OperationId, DeviceIdent,
            new WebSensor2ProtocolRequest((byte)ModuleAddressEnum.CPU, args.CommandCode, args.Address, args.Data),
            new WebSensor2ProtocolResponse(args.Address));

        // The expected command code, sub-address and data length are copied onto the response only
        // when the arguments define an expected response.
        if (args.ExpectedResponse != null)
        {
            var resp = (WebSensor2ProtocolResponse)cmd.Response;
            var expResp = args.ExpectedResponse;
            resp.ExpectedCmdCode = expResp.CommandCode;
            resp.ExpectedSubAddress = expResp.Address;
            resp.ExpectedDataLength = expResp.DataLength;
        }
        return cmd;
    }
}
