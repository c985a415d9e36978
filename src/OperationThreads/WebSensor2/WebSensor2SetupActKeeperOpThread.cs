/*
 * Provides an abstract base that enters, keeps and exits a device setup-act mode (PC setup or
 * flashing) by sending command 28 to address zero with a one-byte pConf. Subclasses call
 * StartSetupActKeeping, then RefreshSetupActKeeping repeatedly, which resends the mode at most
 * once per 60 seconds, and finally CancelSetupActKeeping. Refresh and cancel pick the mode from
 * LastStartCommRespData.WhatSetupActSays, so they depend on the StartComm call that ends
 * StartSetupActKeeping. Also defines CreCmdArgs, whose defaults are address zero and empty data.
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

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
	public abstract class WebSensor2SetupActKeeperOpThread : WebSensor2OpThread
	{
        /// <summary>
        /// Measured in Environment.TickCount milliseconds, so the refresh interval is 60 seconds.
        /// </summary>
        private const int SETUPACT_MODE_REFRESH_INTERVAL = 60000;
        /// <summary>
        /// Set when keeping starts and on each resend; it is the reference point for the next
        /// refresh.
        /// </summary>
        private int lastSetupActRefreshTicks;

        public WebSensor2SetupActKeeperOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
		{}

        /// <summary>
        /// Returns true when the caller must stop because an error has been recorded. A setup act
        /// the device already reports, or an unsupported mode, throws instead.
        /// </summary>
        protected bool StartSetupActKeeping(SetupActEnum mode)
        {
            byte pConf;
            PhysicalLayerEnum connectionPhLayer;
            
            // Keeping cannot start while the device already reports any setup act. The reported
            // value is mapped to an operation error and thrown.
            if (LastStartCommRespData.WhatSetupActSays != SetupActEnum.Unspecified)
            {
                throw DevCommException.Create(SetupActHelper.SetupActEnumToOperationErrorEnum(LastStartCommRespData.WhatSetupActSays));
            }

            switch (mode)
            {
                case SetupActEnum.PCSetupActive:
                    {
                        // PC mode needs the connection's physical layer. A true result means that
                        // lookup failed and was handled.
                        if (GetOpConnIdentPhysicalLayer(out connectionPhLayer))
                        {
                            return true;
                        }
                        if (connectionPhLayer != PhysicalLayerEnum.SerialPort &&
                            connectionPhLayer != PhysicalLayerEnum.TcpIp)
                        {
                            throw new InvalidOperationException(
                                "WebSensor2 PCSetupActive supports PhysicalLayerEnum SerialPort and TcpIp only.");
                        }
                        // The enter-PC-mode flag byte depends on whether the connection is serial
                        // or TCP/IP.
                        pConf = WebSensor2SetupActHelper.GetPcConfFlag(WebSensor2SetupActHelper.PcConfFlags.EnterPCMode,
                            connectionPhLayer);
                        break;
                    }
                case SetupActEnum.Flashing:
                    {
                        // Flashing uses the fixed byte 0x09 to enter. Cancel uses 10 to leave.
                        pConf = 0x09;
                        break;
                    }
                default:
                    throw new ArgumentException();
            }
            
            // The timer starts before the mode command is sent, so the first refresh interval is
            // counted from here.
            lastSetupActRefreshTicks = Environment.TickCount;
            if (SetSetupAct(pConf, true))
            {
                return true;
            }
            // The new start-comm response updates LastStartCommRespData, which refresh and cancel
            // read to learn the active mode.
            return StartComm();
        }

        protected bool RefreshSetupActKeeping()
        {
            byte pConfRequested;
            PhysicalLayerEnum connectionPhLayer;
            
            // The mode comes from the device's latest report, not from the value passed to
            // StartSetupActKeeping. Any report other than PC setup or flashing throws.
            SetupActEnum detectedSensorSetupAct = LastStartCommRespData.WhatSetupActSays;
            
            switch (detectedSensorSetupAct)
            {
                case SetupActEnum.PCSetupActive:
                    {
                        if (GetOpConnIdentPhysicalLayer(out connectionPhLayer))
                        {
                            return true;
                        }
                        if (connectionPhLayer != PhysicalLayerEnum.SerialPort &&
                            connectionPhLayer != PhysicalLayerEnum.TcpIp)
                        {
                            throw new InvalidOperationException(
                                "WebSensor2 PCSetupActive supports PhysicalLayerEnum SerialPort and TcpIp only.");
                        }
                        pConfRequested = WebSensor2SetupActHelper.GetPcConfFlag(WebSensor2SetupActHelper.PcConfFlags.EnterPCMode,
                            connectionPhLayer);
                        break;
                    }
                case SetupActEnum.Flashing:
                    {
                        pConfRequested = 0x09;
                        break;
                    }
                default:
                    throw new InvalidOperationException();
            }

            // With 20 ms polling, calls keep returning false until deltaTicks passes 60000. For
            // example, at 60001 remainingTicks is -1 and the mode is resent.
            int deltaTicks = Communication.GetElapsedTime(Environment.TickCount, lastSetupActRefreshTicks);
            int remainingTicks = SETUPACT_MODE_REFRESH_INTERVAL - deltaTicks;
            if (remainingTicks >= 0)
            {
                return false;
            }

            // The timer is reset before the send, so a failed resend still waits a full interval
            // before the next attempt.
            lastSetupActRefreshTicks = Environment.TickCount;
            if (SetSetupAct(pConfRequested, false))
            {
                return true;
            }
            // A successful resend returns false, meaning the caller should carry on keeping the
            // mode.
            return false;
        }

        /// <summary>
        /// Unlike start and refresh, cancel reports failure by throwing, so callers wrap it in
        /// try/catch.
        /// </summary>
        protected void CancelSetupActKeeping()
        {
            byte pConf;
            PhysicalLayerEnum connectionPhLayer;
            
            SetupActEnum detectedSensorSetupAct = LastStartCommRespData.WhatSetupActSays;
            switch (detectedSensorSetupAct)
            {
                case SetupActEnum.PCSetupActive:
                    {
                        // Here a false result from Operations.Instance.GetOpConnIdentPhysicalLayer
                        // makes cancel return without sending the exit command.
                        if (!Operations.Instance.GetOpConnIdentPhysicalLayer(OperationId, out connectionPhLayer))
                        {
                            return;
                        }
                        if (connectionPhLayer != PhysicalLayerEnum.SerialPort &&
                            connectionPhLayer != PhysicalLayerEnum.TcpIp)
                        {
                            throw new InvalidOperationException(
                                "WebSensor2 PCSetupActive supports PhysicalLayerEnum SerialPort and TcpIp only.");
                        }
                        pConf = WebSensor2SetupActHelper.GetPcConfFlag(WebSensor2SetupActHelper.PcConfFlags.ExitPCMode, connectionPhLayer);
                        Command cmd = GenCmd(pConf);
                        // Uses the plain wait, so a failure is not written to the operation. It is
                        // turned into a thrown SetupActModeIsNotSetCorrectly instead.
                        WaitUntilCmdDone(cmd);
                        if (!cmd.SuccDone)
                        {                    
                            throw DevCommException.Create(cmd.CommException, 
                                DevCommErrorEnum.SetupActModeIsNotSetCorrectly);
                        }
                        break;
                    }
                case SetupActEnum.Flashing:
                    {
                        // Typical usage: see WebSensor2StartFirmwareUpgradeOpThread
                        pConf = 10;
                        Command cmd = GenCmd(pConf);
                        WaitUntilCmdDone(cmd);
                        // A failed flashing exit throws FlashingModeIsNotStoppedCorrectly,
                        // wrapping the command's exception.
                        if (!cmd.SuccDone)
                        {                    
                            throw DevCommException.Create(cmd.CommException, 
                                DevCommErrorEnum.FlashingModeIsNotStoppedCorrectly);
                        }
                        break;
                    }	
                default:
                    {
                        throw new InvalidOperationException();
                    }
            }
        }

        /// <summary>
        /// Start passes true and refresh passes false, so only a failure while entering the mode
        /// marks the operation done.
        /// </summary>
        protected bool SetSetupAct(byte pConf, bool setToDone)
        {
            Command cmd = GenCmd(pConf);
            return WaitUntilCmdDoneWithSetErrorToOperation(cmd, setToDone);
        }

        /// <summary>
        /// Every setup-act change is command 28 sent to ADDRESS_ZERO with the single pConf byte as
        /// data.
        /// </summary>
        private Command GenCmd(byte pConf)
        {
            return CreCmd(new CreCmdArgs(
                28, 
                OndraProtoConsts.ADDRESS_ZERO, 
                new [] { pConf }));
        }
	}

    /// <summary>
    /// Carries command-creation arguments. Each constructor forwards to CreCmdArgsBase, and
    /// DefsType supplies the defaults: ADDRESS_ZERO for addresses and the library's DATA_EMPTY for
    /// data.
    /// </summary>
    public sealed class CreCmdArgs : CreCmdArgsBase<CreCmdArgs.DefsType>
    {
        public sealed class DefsType : CreCmdArgsBase<CreCmdArgs.DefsType>.IDefs
        {
            public byte[] DefAddress
            {
                get { return OndraProtoConsts.ADDRESS_ZERO; }
            }

            public byte[] DefData
            {
                get { return Melvitia.CommunicationLibraryCommon.Protocols.Consts.DATA_EMPTY; }
            }
        }

        public CreCmdArgs(byte commandCode)
            : base(commandCode)
        { }

        public CreCmdArgs(byte commandCode, byte[] address)
            : base(commandCode, address)
        { }

        public CreCmdArgs(byte commandCode, byte[] address, byte[] data)
            : base(commandCode, address, data)
        { }

        /// <summary>
        /// Used for reads: besides the request address and data, it gives the reply address and
        /// data length the command must match, such as 127 bytes for channel info.
        /// </summary>
        public CreCmdArgs(byte commandCode, byte[] address, byte[] data, byte[] expRespAddress, int expRespDataLen)
            : base(commandCode, address, data, expRespAddress, expRespDataLen)
        { }
    }
}
