/*
 * Puts the sensor into PC setup mode, reads its configuration when needed, and reports success. It
 * then keeps the mode alive until the operation is terminated or a successor operation takes it
 * over. Sections outside virtual RAM are read through
 * WebSensor2ReadConfigurationOpThread.ReadConfiguration, which receives this thread's command
 * helpers as delegates. Virtual-RAM sections are then read one at a time with COMM_GET_PARAMS and
 * copied into the same configuration buffer. The finally block chooses the cleanup path: on a
 * takeover it only cancels clients; otherwise it exits PC mode and, if success was never reported,
 * turns the failed operation into a done one.
 */
using System;
using System.Threading;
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
    public class WebSensor2KeepEditConfFromPcModeOpThread : WebSensor2SetupActKeeperOpThread
	{
        public WebSensor2KeepEditConfFromPcModeOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
		{}

        private WebSensor2KeepEditConfFromPcModeRequestData RequestData
        {
            get { return (WebSensor2KeepEditConfFromPcModeRequestData)requestData; }
        }

        protected override Type GetOpRequestDataType()
        {
            return typeof(WebSensor2KeepEditConfFromPcModeRequestData);
        }

        protected override void Body()
        {
            // Covers the whole operation as progress 0 to 1. The read phases derive their
            // sub-ranges from it: 0 to 0.2 for the main read and 0.2 to 1 for the virtual-RAM
            // reads.
            ProgressBounds opProgressBounds = new ProgressBounds(0, 1);

            // Throws if the last start-comm response already reports a setup act. A true result
            // means the error has already been recorded on the operation, so the method stops.
            if (StartSetupActKeeping(SetupActEnum.PCSetupActive))
            {
                return;
            }

            // readConfSucceeded tells the finally block whether success was reported.
            // terminatedByOtherOp selects the successor-takeover cleanup path instead of exiting
            // PC mode.
            bool readConfSucceeded = false;
            bool terminatedByOtherOp = false;
            try
            {
                // WAITING until device is correctly restarted
                if (StartComm(false))
                {
                    return;
                }
                
                // Progress for the first read phase stays within the 0 to 0.2 slice of the whole
                // operation.
                ProgressBounds pgb = opProgressBounds.TransformBounds(0, 0.2);
                if (SetOpProgressRatio(pgb.TransformRatioToBounds(0)))
                {
                    return;
                }
                
                WebSensor2ReadConfResponseData readConfResponseData = null;
                // The configuration is read only when the request forces it or the device's NConf
                // from the last start-comm response differs from the request's NConf. When neither
                // holds, readConfResponseData stays null in the response.
                if (RequestData.ReadConfNoMatterNConfEquals
                    || LastStartCommRespData.NConf != RequestData.NConf)
                {
                    // The full mask is kept here because the request mask is overwritten with only
                    // the non-virtual sections. The virtual-RAM sections are later derived from
                    // this saved copy.
                    WebS2ConfSection sectionsMask = RequestData.readConfRequestData.SectionsMask;
                    // !!! Virtual section CC and CF.FRQ_COMPENSATION must be read after WebS2SectionHeaders.Fetus section readed, see Task 16731
                    RequestData.readConfRequestData.SectionsMask = WebS2ConfMemHelper.GetOnlyNonVirtRamSections(sectionsMask);
                    // Passes the credentials into the nested read request so the read can log in
                    // if the device asks for secure communication.
                    RequestData.readConfRequestData.SecureCommCredentials = RequestData?.SecureCommCredentials;
                    
                    // Runs the non-virtual section read with this thread's delegates and the 0 to
                    // 0.2 progress bounds. A true result means it stopped with an error already
                    // handled.
                    if (WebSensor2ReadConfigurationOpThread.ReadConfiguration(
                        LastStartCommRespData,
                        RequestData.readConfRequestData,
                        // parameter injection - internal
                        GetTerminated, // GetTerminatedDelegate
                        WaitUntilCmdDoneWithSetErrorToOperation, // WaitUntilCmdDoneDelegate
                        CreCmd, // CreCmdDelegate
                        CreateStartCommCmd, // CreateStartCommCmdDelegate
                        CreateTightlyCoupledHandlerOnlyCmd, // CreateTightlyCoupledHandlerOnlyCmdDelegate
                        RefreshSetupActKeeping, // RefreshSetupActKeepingDelegate
                        SetOpProgressRatio, // SetOpProgressRatioDelegate
                        pgb,
                        false,
                        out readConfResponseData
                        ))
                    {
                        return;
                    }

                    // The remaining progress range, 0.2 to 1, is spread evenly over the
                    // virtual-RAM reads.
                    pgb = opProgressBounds.TransformBounds(0.2, 1);

                    // After there is read only section that are not in virt ram .As virt ram is wipe out after ping there needs to be special step to read virt ram section
                    var virtRamReading = WebS2ConfMemHelper.GetListOfReadsFromVirtRam(WebS2ConfMemHelper.GetOnlyVirtRamSections(sectionsMask));
                    int counter = 0;
                    foreach (var item in virtRamReading)
                    {
                        // Each read sends the virtual-RAM address bytes with a one-byte page count
                        // as data. It expects the reply at the same address with exactly item.size
                        // bytes of data.
                        Command cmd = CreCmd(new CreCmdArgs(
                            Commands.COMM_GET_PARAMS,
                            item.VirtRamAddr.IntToBytes(true),
                            new byte[] { item.pages },
                            item.VirtRamAddr.IntToBytes(true),
                            item.size
                            ));
                        // Passes false for setOpToDone, so a failed read returns here without the
                        // wait helper marking the operation done. The finally block then finishes
                        // the operation.
                        if (WaitUntilCmdDoneWithSetErrorToOperation(cmd, false))
                        {
                            return;
                        }

                        // Writes item.size bytes of the reply into the configuration buffer at
                        // item.SwAddr. This relies on readConfResponseData having been filled by
                        // the successful ReadConfiguration call above.
                        Array.Copy(((WebSensor2ProtocolResponse)cmd.Response).Packet.Data, 0, 
                            readConfResponseData.ConfData, item.SwAddr, item.size);

                        
                        // With four virtual-RAM reads, the first reports 0.25 within the 0.2 to 1
                        // bounds, and the last reports 1.0 within them.
                        if (SetOpProgressRatio(pgb.TransformRatioToBounds((double)(counter + 1) / virtRamReading.Count)))
                        {
                            return;
                        }

                        ++counter;
                    }
                }

                // Success is reported before the keep-alive loop starts, so clients receive the
                // configuration while PC mode is still being held.
                var response = new WebSensor2KeepEditConfFromPcModeResponseData();
                response.NConf = LastStartCommRespData.NConf;
                response.readConfResponseData = readConfResponseData;
                SetOpSuccDone(response);

                readConfSucceeded = true;

                // Polls every 20 ms. RefreshSetupActKeeping resends the mode command only after
                // its 60-second interval has passed, so most iterations send nothing.
                while (!Terminated && !terminatedByOtherOp)
                {
                    Thread.Sleep(20);
                    if (RefreshSetupActKeeping())
                    {
                        return;
                    }
                    // The out value is what ends the loop and selects the takeover branch in
                    // finally. When the call itself returns true, the flag is cleared and polling
                    // continues.
                    if (IsOpUndertakenBySuccessorOp(out terminatedByOtherOp))
                    {
                        terminatedByOtherOp = false;
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is recorded without marking the operation done. The finally block
                // decides when it becomes done.
                SetOpFailed(e, false);
            }
            finally
            {
                // On a takeover, PC mode is not exited here. The device is left as it is for the
                // successor operation, and only this operation's clients are cancelled.
                if (terminatedByOtherOp)
                {
                    // Cancel operation implicitly, controlled by successor operation (typically ..WithResetOpThread)
                    CancelAllOpClients();
                }
                else
                {
                    try
                    {
                        // Sends the exit-PC-mode command. CancelSetupActKeeping throws on failure
                        // instead of returning a flag, hence the separate try.
                        CancelSetupActKeeping();
                    }
                    catch (Exception e)
                    {
                        SetOpFailed(e, false);
                    }
                    finally
                    {
                        // This covers every path that ended before SetOpSuccDone, including early
                        // returns and the catch above, so the failed operation is still brought to
                        // done.
                        if (!readConfSucceeded)
                        {
                            SetFailedOpToDone();
                        }
                    }
                }
            }
        }

        protected override string GetThreadName()
        {
            return "WebSensor2KeepEditConfFromPcMode";
        }
	}

}
