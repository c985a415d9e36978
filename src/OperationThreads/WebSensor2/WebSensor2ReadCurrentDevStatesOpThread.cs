/*
 * Reads a WebSensor2's current device states with one WEB_SVR2_COMM command and returns them with
 * the ping response from the start of communication. Body may run with no request data. It calls
 * the static ReadCurrentDevStates through its own delegates and reports success only when that
 * returns false.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    internal class WebSensor2ReadCurrentDevStatesOpThread : WebSensor2OpThread
    {
        public WebSensor2ReadCurrentDevStatesOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        protected override string GetThreadName() => "ReadCurrentDevStates";
        protected override bool CanOpRequestDataBeNull() => true; // For now, we do not expect any request parameters.

        protected override void Body()
        {
            if (ReadCurrentDevStates(WaitUntilCmdDoneWithSetErrorToOperation, CreCmd,
                    out WebSensor2ReadCurrentDevStatesResponseData responseData, true))
                return;

            // The ping data is attached here, not in ReadCurrentDevStates, so direct callers of
            // the static method get a response without it.
            responseData.PingResponseData = LastStartCommRespData;
            SetOpSuccDone(responseData);
        }

        public static bool ReadCurrentDevStates(WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
            CreCmdDelegate creCmd, out WebSensor2ReadCurrentDevStatesResponseData responseData, bool setOpToDone)
        {
            responseData = null;
            // Default address and data fields with 134 as the last argument; the reply's whole
            // packet data is handed to the response constructor.
            Command cmd = creCmd(new CreCmdArgs(Commands.WEB_SVR2_COMM, CreCmdArgs.Defs.DefAddress, CreCmdArgs.Defs.DefData, CreCmdArgs.Defs.DefAddress,
                134));
            
            if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone))
                return true;

            responseData = new WebSensor2ReadCurrentDevStatesResponseData(((WebSensor2ProtocolResponse)cmd.Response).Packet.Data);
            return false;
        }
    }
}
