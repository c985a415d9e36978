/*
 * Writes edited configuration sections to a WebSensor2 while the PC setup act is kept, then sets
 * the PC edit-mode write flag on the device. Body first checks that the device reports input mode
 * and refreshes setup-act keeping. It then restarts communication and compares NConf with the
 * value in the ancestor keep-edit response before writing. Helpers get setOpToDone false, and the
 * final state is set in and after the finally block. Setup-act keeping is cancelled whenever the
 * write did not finish.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads;
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using Melvitia.CommService.Logic.Engines;
using Melvitia.CommService.Logic.OperationThreads.Common;
using Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.PhysicalLayer;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols.WebSensor2Protocol;
using Melvitia.Exceptions.DevComm;
using Melvitia.Utils.ConvertUtils;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2WriteConfigurationOpThread : WebSensor2SetupActKeeperOpThread
    {
        public WebSensor2WriteConfigurationOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        private WebSensor2WriteConfRequestData RequestData { get => (WebSensor2WriteConfRequestData)requestData; }
        protected override Type GetOpRequestDataType() => typeof(WebSensor2WriteConfRequestData);

        protected override void Body()
        {
            // Any other reported setup act becomes the matching operation error, so writing starts
            // only in input mode.
            if (LastStartCommRespData.WhatSetupActSays != SetupActEnum.Input_mode)
                throw DevCommException.Create(LastStartCommRespData.WhatSetupActSays.SetupActEnumToOperationErrorEnum());

            // This runs before the try, so a failure here does not reach the cancel in the finally
            // block.
            if (RefreshSetupActKeeping())
            {
                SetFailedOpToDone();
                return;
            }

            bool finished = false;
            bool opFailed = false;
            try
            {
                if (StartComm(false))
                    return;

                // A different NConf means the device configuration changed after the keep-edit
                // response was taken, so the write is refused. The ancestor data must be a
                // WebSensor2KeepEditConfFromPcModeResponseData, or the cast throws.
                if (LastStartCommRespData.NConf != ((WebSensor2KeepEditConfFromPcModeResponseData)RequestData.AncestorResponseData).NConf)
                    throw DevCommException.Create(DevCommErrorEnum.WebS2EditKeepingNConfMismatch);

                if (RequestData.WriteToRTCRequested)
                    if (WebSensor2WriteToRtcOpThd.WriteToRtc(RequestData.WriteToRtcData, WaitUntilCmdDoneWithSetErrorToOperation, CreCmd, false))
                        return;

                // Section writes use the whole 0 to 1 range; with 5 sections, the third write
                // reports 3/5 = 0.6.
                ProgressBounds confUpload = new ProgressBounds(0, 1);
                var vRAMsectionInfo = WebS2ConfMemHelper.GetListOfWrites(RequestData.SectionsMask);
                int nInfo = 0;
                foreach (var info in vRAMsectionInfo)
                {
                    byte[] sectionData = new byte[info.size];
                    // Each section is sliced from the caller's full configuration image at SwAddr
                    // and sent to its VirtRamAddr.
                    Array.Copy(RequestData.ConfData, info.SwAddr, sectionData, 0, info.size);

                    Command cmd = CreCmd(new CreCmdArgs(Commands.COMM_SET_PARAMS,
                                                info.VirtRamAddr.IntToBytes(true),
                                                sectionData));
                    if (WaitUntilCmdDoneWithSetErrorToOperation(cmd, false))
                        return;

                    if (SetOpProgressRatio(confUpload.TransformRatioToBounds((nInfo + 1) / (double)vRAMsectionInfo.Count)))
                        return;
                    nInfo++;
                }

                //11.12.2014 moving PCSetupActive flag setting after write in order to obtain new settings of outputSource from V5 device
                //v4 does not mind
                if (GetOpConnIdentPhysicalLayer(out PhysicalLayerEnum layerEnum))
                    return;

                // Only serial port and TCP/IP get a PC-setup flag; other layers throw, and the
                // catch turns that into a failed operation.
                if (!(layerEnum == PhysicalLayerEnum.SerialPort || layerEnum == PhysicalLayerEnum.TcpIp))
                    throw new InvalidOperationException($"WebSensor2 PCSetupActive supports PhysicalLayerEnum {PhysicalLayerEnum.SerialPort}" +
                        $" and {PhysicalLayerEnum.TcpIp} only.");

                byte cmdData = WebSensor2SetupActHelper.GetPcConfFlag(WebSensor2SetupActHelper.PcConfFlags.PC_Edit_Mode_Write, layerEnum);
                if (SetSetupAct(cmdData, false))
                    return;

                finished = true;
            }
            catch (Exception ex)
            {
                // Recorded as failed with setOpToDone false, so the finally block can still cancel
                // setup-act keeping.
                SetOpFailed(ex, false);
            }
            finally
            {
                try
                {
                    // finished stays false on every early return and on exceptions, so keeping is
                    // cancelled in all those cases. Returns inside the try still pass through
                    // here.
                    if (!finished)
                        CancelSetupActKeeping();
                }
                catch (Exception ex)
                {
                    SetOpFailed(ex, false);
                }
                finally
                {
                    // Runs even if cancelling throws, and reports through opFailed whether the
                    // operation ended failed.
                    SetOpToDoneIfOpInFailedState(out opFailed);
                }
            }

            // Reached only after the try completes or an exception is caught; a failed or
            // terminated run ends without reporting success.
            if (opFailed || Terminated)
                return;
            SetOpSuccDone();
        }

        protected override string GetThreadName() => "WriteConfiguration";
    }
}
