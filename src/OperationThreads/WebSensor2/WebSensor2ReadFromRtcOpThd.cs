using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2ReadFromRtcOpThd : WebSensor2OpThread
    {
        public WebSensor2ReadFromRtcOpThd(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        /// <summary>
        /// Reading the clock needs no request parameters.
        /// </summary>
        protected override bool CanOpRequestDataBeNull() => true;

        protected override void Body()
        {
            // Argument order differs from the sibling helpers: the command factory comes first and
            // the out value last.
            if (ReadFromRtc(CreCmd, WaitUntilCmdDoneWithSetErrorToOperation, true, out WebSensor2ReadFromRtcResponseData responseData))
                return;

            SetOpSuccDone(responseData);
        }

        protected override string GetThreadName() => "WebSensor2ReadFromRtc";

        /// <summary>
        /// Public and static so the RTC write can read the clock back to check it. Returns true on
        /// a failed command, leaving responseData null, and false with the parsed time.
        /// </summary>
        public static bool ReadFromRtc(CreCmdDelegate creCmd, WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDone,
            bool setOpToDone, out WebSensor2ReadFromRtcResponseData responseData)
        {
            responseData = null;
            Command cmd = creCmd(new CreCmdArgs(Commands.COMM_GET_PARAMS,
                                  //data format V4:  1 byte source : 3 bytes address, 1 byte pages
                                  //                 4 bytes dest address(which is mapped to software configuration structure address), 2 bytes number of bytes to read
                                  Consts.ADDRESS_RTC, //byte source/write information
                                  new byte[1],//after PageOffset being deprecated control was moved to Source::FirmWare/Source::EEPROM switch
                                  Consts.ADDRESS_RTC,
                                  16));//lenght information/number of valid bytes in output Data field

            if (waitUntilCmdDone(cmd, setOpToDone))
                return true;

            responseData = new WebSensor2ReadFromRtcResponseData(
                ((WebSensor2ProtocolResponse)cmd.Response).Packet.Data);

            return false;
        }
    }
}
