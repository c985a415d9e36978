/*
 * Sends the device a single command that carries a one-byte A/D mode taken from the request, and
 * marks the operation successfully done once the command completes. Although the class inherits
 * the setup-act keeping base, Body never enters or refreshes a setup mode; it uses only the
 * inherited command creation and the wait-with-error helper.
 */
using System;
using System.Net.NetworkInformation;
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;
using Melvitia.CommService.Common;
using Melvitia.CommService.Logic.OperationThreads.Common;
using Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.PhysicalLayer;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.Exceptions.DevComm;
using Melvitia.Utils;
using Melvitia.Utils.ConvertUtils;
using System.Security.Cryptography;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2DetectProbesOpThread : WebSensor2SetupActKeeperOpThread
	{
        public WebSensor2DetectProbesOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
		{}

        private WebSensor2DetectProbesRequestData RequestData
        {
            get { return (WebSensor2DetectProbesRequestData)requestData; }
        }

        protected override Type GetOpRequestDataType()
        {
            return typeof(WebSensor2DetectProbesRequestData);
        }

        protected override void Body()
        {
            byte adMode;
            // Maps the request enum to the byte the device expects: Mode1868Hz becomes 0 and
            // Mode10Hz becomes 1. Any other value throws before any command is built or sent.
            switch (RequestData.ADMode)
            {
                case WebSensor2DetectProbesRequestData.ADModeEnum.Mode1868Hz:
                {
                    adMode = 0;
                    break;
                }
                case WebSensor2DetectProbesRequestData.ADModeEnum.Mode10Hz:
                {
                    adMode = 1;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException("ADMode");
            }
            
            var data = new byte[] { adMode };

            // Command code 22 goes to the DefAddress default, which DefsType defines as
            // OndraProtoConsts.ADDRESS_ZERO. The payload is the single mode byte, and no expected
            // response address or length is given.
            Command cmd = CreCmd(new CreCmdArgs(22, 
                                                CreCmdArgs.Defs.DefAddress, 
                                                data));
            // A true result means the wait has already recorded the error on the operation, so the
            // method returns without calling SetOpSuccDone.
            if (WaitUntilCmdDoneWithSetErrorToOperation(cmd))
            {
                return;
            }

            SetOpSuccDone();
        }

        protected override string GetThreadName()
        {
            return "WebSensor2DetectProbes";
        }
	}

}
