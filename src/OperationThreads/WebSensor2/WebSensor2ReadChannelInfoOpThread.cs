/*
 * Reads the information block for one channel with command 21. The static ReadChannelInfo lets
 * other operation threads run the same read through their own delegates, while Body calls it with
 * setOpToDone true and reports the parsed result.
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
using Melvitia.CommService.Common.OperationThreads.WebSensor2;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
	public class WebSensor2ReadChannelInfoOpThread : WebSensor2OpThread
	{
        public WebSensor2ReadChannelInfoOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
		{}

        private WebSensor2ReadChannelInfoRequestData RequestData
        {	
            get { return (WebSensor2ReadChannelInfoRequestData)requestData; }
        }

        protected override Type GetOpRequestDataType()
        {
            return typeof(WebSensor2ReadChannelInfoRequestData);
        }

        protected override void Body()
        {	
            WebSensor2ReadChannelInfoResponseData respD;
            if (ReadChannelInfo(RequestData, CreCmd, WaitUntilCmdDoneWithSetErrorToOperation, true, out respD))
            {
                return;
            }

            SetOpSuccDone(respD);
        }

        protected override string GetThreadName()
        {
            return "WebSensor2ReadChannelInfo";
        }

        /// <summary>
        /// Returns true when the wait reports an error, leaving respD null. Otherwise it parses the
        /// reply into respD and returns false.
        /// </summary>
        public static bool ReadChannelInfo(WebSensor2ReadChannelInfoRequestData reqD, 
            CreCmdDelegate creCmd, 
            WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDone,             
            bool setOpToDone, 
            out WebSensor2ReadChannelInfoResponseData respD)
        {	
            respD = null;

            // The four-byte address carries the channel index in its last byte, so channel 3 gives
            // {0, 0, 0, 3}. The same bytes are also the expected reply address.
            var addressData = new byte[] { 0, 0, 0, reqD.ChannelIdx };
            // The request sends empty data and expects a 127-byte reply.
            Command cmd = creCmd(new CreCmdArgs(21, 
                addressData, CreCmdArgs.Defs.DefData, addressData, 127));
            if (waitUntilCmdDone(cmd, setOpToDone))
            {
                return true;
            }

            // The raw reply packet data is parsed into the response object.
            respD = new WebSensor2ReadChannelInfoResponseData(((WebSensor2ProtocolResponse)cmd.Response).Packet.Data);

            return false;
        }
	}

}
