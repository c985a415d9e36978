using Melvitia.CommunicationLibraryCommon.PhysicalLayer;
using Melvitia.Exceptions.DevComm;

namespace Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon
{
    public static class SetupActHelper
    {
        // The error of an operation that found the device in the given setup act.
        public static DevCommErrorEnum SetupActEnumToOperationErrorEnum(this SetupActEnum setupAct)
            => setupAct switch
            {
                SetupActEnum.PCSetupActive => DevCommErrorEnum.DeviceInPCSetupMode,
                SetupActEnum.Flashing => DevCommErrorEnum.DeviceInFlashingMode,
                _ => DevCommErrorEnum.DeviceNotInPCSetupMode,
            };
    }
}

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public static class WebSensor2SetupActHelper
    {
        public enum PcConfFlags : byte { EnterPCMode = 0x01, ExitPCMode = 0x02, PC_Edit_Mode_Write = 0x03 }

        // Over TCP/IP the device is told the flag with bit 0x10 set.
        public static byte GetPcConfFlag(PcConfFlags flag, PhysicalLayerEnum physicalLayer)
            => (byte)((byte)flag | (physicalLayer == PhysicalLayerEnum.TcpIp ? 0x10 : 0));
    }
}
