/*
 * Sets a WebSensor2 real-time clock to a requested device time and checks it by reading the clock
 * back, trying up to three times. Body only calls the static WriteToRtc, which the configuration
 * write also calls. A true result means stop; false means the read-back came within three seconds
 * of the target.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommService.Logic.OperationThreads.Common;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.Exceptions.DevComm;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2WriteToRtcOpThd : WebSensor2OpThread
    {
        public WebSensor2WriteToRtcOpThd(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        private WebSensor2WriteToRtcRequestData RequestData { get => (WebSensor2WriteToRtcRequestData)requestData; }
        protected override Type GetOpRequestDataType() => typeof(WebSensor2WriteToRtcRequestData);

        protected override void Body()
        {
            if (WriteToRtc(RequestData, WaitUntilCmdDoneWithSetErrorToOperation, CreCmd, true))
                return;

            SetOpSuccDone();
        }

        protected override string GetThreadName() => "WebSensor2WriteToRtc";

        public static bool WriteToRtc(WebSensor2WriteToRtcRequestData requestData, WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
            CreCmdDelegate creCmd, bool setOpToDone)
        {
            uint tryCount = 0;
            // Seven-byte payload, reused on each attempt and filled by PrepareWriteRtcData.
            byte[] cmdRTCDataVal = new byte[7];
            bool rtcDataMatchingTargetTime = false;
            while (tryCount < 3 && rtcDataMatchingTargetTime == false)
            {
                tryCount++;
                // The target moves with elapsed time. If DtCommService was 20 s ago, the device is
                // set to DtDevice plus 20 s. Recomputing it on every try covers time spent on
                // earlier attempts.
                var devTargetTime = requestData.DtDevice + (DateTime.Now - requestData.DtCommService);

                WriteRTCHelper.PrepareWriteRtcData(devTargetTime, cmdRTCDataVal);

                Command cmdWriteRTC = creCmd(new CreCmdArgs(Commands.COMM_SET_PARAMS,
                                              Consts.ADDRESS_RTC, //byte source/write information
                                              cmdRTCDataVal));
                if (waitUntilCmdDoneWithSetErrorToOperation(cmdWriteRTC, setOpToDone))
                    return true;

                if (WebSensor2ReadFromRtcOpThd.ReadFromRtc(creCmd, waitUntilCmdDoneWithSetErrorToOperation, setOpToDone, out WebSensor2ReadFromRtcResponseData rtcRespD))
                    return true;
                // Duration makes the check two-sided, so the read-back may be early or late by
                // just under 3 s.
                rtcDataMatchingTargetTime = (rtcRespD.DtDevice - devTargetTime).Duration() < TimeSpan.FromSeconds(3);
            }

            // After three writes that never read back within tolerance, the operation fails with
            // this error.
            if (!rtcDataMatchingTargetTime)
                throw DevCommException.Create(DevCommErrorEnum.WebSensor2WriteToRtcRtcIsNotAlignedAfterMaxNOfWrites);

            return false;
        }
    }
}
