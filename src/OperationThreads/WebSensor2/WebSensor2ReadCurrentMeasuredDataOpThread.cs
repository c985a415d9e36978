/*
 * Reads a WebSensor2's current measured values in a basic or a full variant, using one
 * WEB_SVR2_MEAS command. Body picks the variant from optional request data and calls the static
 * ReadCurrentMeasuredData. That method returns true to stop, or false with the parsed response.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    internal class WebSensor2ReadCurrentMeasuredDataOpThread : WebSensor2OpThread
    {
        public WebSensor2ReadCurrentMeasuredDataOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        protected override bool CanOpRequestDataBeNull() => true;
        protected override Type GetOpRequestDataType() => typeof(WebSensor2ReadCurrentMeasuredDataRequestData);
        protected override string GetThreadName() => "WebSensor2ReadCurrentMeasuredData";

        protected override void Body()
        {
            // Missing request data, or a request whose BasicVariantRequested is false, selects the
            // full variant.
            bool basicVariantRequested = false;
            if (requestData != null)
                if ((requestData as WebSensor2ReadCurrentMeasuredDataRequestData).BasicVariantRequested)
                    basicVariantRequested = true;

            if (ReadCurrentMeasuredData(basicVariantRequested, WaitUntilCmdDoneWithSetErrorToOperation, CreCmd,
                    out WebSensor2ReadCurrentMeasuredDataResponseData responseData, true))
                return;

            SetOpSuccDone(responseData);
        }

        public static bool ReadCurrentMeasuredData(bool basicVariantRequested,
            WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
            CreCmdDelegate creCmd, out WebSensor2ReadCurrentMeasuredDataResponseData responseData, bool setOpToDone)
        {
            responseData = null;
            // Basic variant: default address fields and 120; full variant: bytes 0,0,0,1 in both
            // address fields and 216. The two variants differ only in these three arguments.
            Command cmd = creCmd(new CreCmdArgs(Commands.WEB_SVR2_MEAS,
                basicVariantRequested ? CreCmdArgs.Defs.DefAddress : new byte[] { 0x0, 0x0, 0x0, 0x1 },
                CreCmdArgs.Defs.DefData,
                basicVariantRequested ? CreCmdArgs.Defs.DefAddress : new byte[] { 0x0, 0x0, 0x0, 0x1 },
                basicVariantRequested ? 120 : 216));
            if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone))
                return true;

            // The same flag goes to the response, so the packet data is read as the variant that
            // was requested.
            responseData = new WebSensor2ReadCurrentMeasuredDataResponseData(((WebSensor2ProtocolResponse)cmd.Response).Packet.Data, basicVariantRequested);
            return false;
        }
    }
}
