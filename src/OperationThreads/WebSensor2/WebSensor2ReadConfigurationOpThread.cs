/*
 * Reads a WebSensor2 device's configuration from EEPROM into one buffer, then can also add the RTC
 * contents and the info of all eight channels. Body only calls the static ReadConfiguration with
 * its own delegates and then reports the result. ReadConfiguration does every device action
 * through the passed delegates, so other operations can call it too. It reads all requested
 * sections, then pings with login to compare NConf with the value seen before the pass, and
 * repeats the whole read when they differ. Whenever a helper returns true, it returns true at
 * once.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommService.Logic.OperationThreads.Common;
using Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.Exceptions.DevComm;
using Melvitia.Utils.ConvertUtils;
using System;
using System.Linq;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2ReadConfigurationOpThread : WebSensor2OpThread
    {
        public WebSensor2ReadConfigurationOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        /// <summary>
        /// Casts the base request data, so a request of any other type throws InvalidCastException
        /// here.
        /// </summary>
        private WebSensor2ReadConfRequestData RequestData { get => (WebSensor2ReadConfRequestData)requestData; }
        protected override Type GetOpRequestDataType() => typeof(WebSensor2ReadConfRequestData);

        protected override void Body() 
        {
            // No setup-act refresh delegate is passed and the default ProgressBounds is used; a
            // true result returns without reporting success.
            if(ReadConfiguration(LastStartCommRespData, RequestData,
                GetTerminated, WaitUntilCmdDoneWithSetErrorToOperation, CreCmd,
                CreateStartCommCmd, CreateTightlyCoupledHandlerOnlyCmd, null, SetOpProgressRatio,
                new ProgressBounds(), true, out WebSensor2ReadConfResponseData readConfData))
                return;

            SetOpSuccDone(readConfData);
        }

        protected override string GetThreadName() => "WebSensor2ReadConfiguration";

        public static bool ReadConfiguration(WebSensor2PingResponseData startCommRespD,WebSensor2ReadConfRequestData reqD, GetTerminatedDelegate getTerminated,
           WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation, CreCmdDelegate creCmd,
            CreateStartCommCmdDelegate createStartCommCmd, CreateTightlyCoupledHandlerOnlyCmdDelegate createTightlyCoupledHandlerOnlyCmd,
            RefreshSetupActKeepingDelegate refreshSetupActKeeping, SetOpProgressRatioDelegate setOpProgressRatio, ProgressBounds progressBounds,
            bool setOpToDone,
            out WebSensor2ReadConfResponseData readConfData)
        {
            Command cmd = null;
            readConfData = null;

            // Fixed 7936-byte image; each section lands at its SwAddr offset, so Array.Copy throws
            // if SwAddr plus size passes this length or the reply holds fewer than size bytes.
            byte[] readConfBuff = new byte[7936];

            // Section download uses the 0 to 0.6 part of the progress bounds; 0.7 is set after the
            // optional RTC read, and channel info fills 0.7 to 1.
            ProgressBounds confDownload = progressBounds.TransformBounds(0, 0.6);
            var eepRDsInfo = WebS2ConfMemHelper.GetListOfReadsFromEeprom(reqD.SectionsMask);

            // Starts from the NConf seen when communication started and takes each mismatching
            // ping value. Example: start 5, first ping 6 (retry, nConfs becomes 6), second ping 6
            // (accepted).
            byte nConfs = startCommRespD.NConf;
            bool confReadOk = false;
            // At most three full passes; the same buffer is reused, so a later pass overwrites the
            // same offsets.
            for (int i = 0; !confReadOk && i < 3; i++)
            {
                int nInfo = 0;
                foreach (var info in eepRDsInfo)
                {
                    cmd = creCmd(new CreCmdArgs(Commands.COMM_GET_PARAMS,
                        //data format V4:  1 byte source : 3 bytes address, 1 byte pages
                        //                 4 bytes dest address(which is mapped to software configuration structure address), 2 bytes number of bytes to read
                        info.EepromAddr.IntToBytes(true),
                        new byte[] { info.pages },//after PageOffset being deprecated control was moved to Source::FirmWare/Source::EEPROM switch
                        info.EepromAddr.IntToBytes(true),
                        info.size));

                    if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone))
                        return true;

                    Array.Copy(((WebSensor2ProtocolResponse)cmd.Response).Packet.Data, 0, readConfBuff, info.SwAddr, info.size);

                    // With 4 sections, finishing the second gives ratio 2/4 = 0.5 inside the 0 to
                    // 0.6 sub-range.
                    if (setOpProgressRatio(confDownload.TransformRatioToBounds((nInfo + 1) / (double)eepRDsInfo.Count)))
                        return true;
                    // Checked only when a delegate is given; Body passes null.
                    if (refreshSetupActKeeping != null && refreshSetupActKeeping())
                        return true;
                    nInfo++;
                }

                //ping to find out nConf value
                if (WebSensor2PingOpThread.PingWithLogin(reqD, createStartCommCmd, createTightlyCoupledHandlerOnlyCmd, creCmd, waitUntilCmdDoneWithSetErrorToOperation,
                    setOpToDone, out WebSensor2PingResponseData pingRespD, out _))
                    return true;
                // Equal NConf before and after a pass accepts the buffer, and the result takes
                // NConf and firmware bytes from this ping.
                if (nConfs == pingRespD.NConf)
                {
                    confReadOk = true;
                    readConfData = new WebSensor2ReadConfResponseData(pingRespD.NConf, readConfBuff, pingRespD.FW.ToArray());
                }
                else nConfs = pingRespD.NConf;
            }
            if (!confReadOk)
                throw DevCommException.Create("NConf changed during read configuration.");

            // readConfData is set here, because the loop only ends without throwing after a
            // matching ping.
            if (reqD.ReadFromRtcRequested)
            {
                if (WebSensor2ReadFromRtcOpThd.ReadFromRtc(creCmd, waitUntilCmdDoneWithSetErrorToOperation, setOpToDone, out WebSensor2ReadFromRtcResponseData rtcRData))
                    return true;
                readConfData.ReadFromRtcResponseData = rtcRData;
            }
            if (setOpProgressRatio(progressBounds.TransformRatioToBounds(0.7)))
                return true;

            ProgressBounds chanScanInfoPB = progressBounds.TransformBounds(0.7, 1);
            if (reqD.ReadAllChannelsInfoRequested)
            {
                // Always eight channels; after channel index 3 the ratio is 4/8 = 0.5 within the
                // 0.7 to 1 range.
                readConfData.AllChannelsInfoData = new WebSensor2ReadChannelInfoResponseData[8];
                for (int chIndex = 0; chIndex < 8; ++chIndex)
                {
                    if (WebSensor2ReadChannelInfoOpThread.ReadChannelInfo(new WebSensor2ReadChannelInfoRequestData { ChannelIdx = (byte)chIndex },
                        creCmd, waitUntilCmdDoneWithSetErrorToOperation, setOpToDone,
                        out WebSensor2ReadChannelInfoResponseData readChanInfoResD))
                        return true;
                    readConfData.AllChannelsInfoData[chIndex] = readChanInfoResD;

                    if (setOpProgressRatio(chanScanInfoPB.TransformRatioToBounds((chIndex + 1) / 8d)))
                        return true;
                }
            }
            // false means everything requested was read into readConfData.
            return false;
        }
    }
}
