/*
 * Base operation classes for Multilogger, SGX and LoRa sensor devices, each passing the same
 * constructor arguments to OpThreadBase. Static helpers shape Commands for them. The SGX and LoRa
 * helpers build a command-code-1 request with matching expected reply values. The Multilogger
 * helper sets the expected code, sub-address and data length on a command's response.
 */
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.LoraSensorProtocol;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.SgxSensorProtocol;
using Melvitia.CommunicationLibraryCommon.Protocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;

namespace Melvitia.CommService.Logic.OperationThreads.Multilogger
{
    public abstract class MultiloggerOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : OpThreadBase(operationId, cmdsTable, device)
    {
        public static void EnterExpectedResponseParsToCmd(Command cmd, byte expectedResponseCommandCode,
            byte[] expectedResponseSubAddress, int expectedResponseDataLength)
        {
            // The command's response must be an OndraProtocolWithPNResponse, or this cast throws
            // InvalidCastException. The values are written onto the same object the command holds.
            var response = (OndraProtocolWithPNResponse)cmd.Response;
            response.ExpectedCmdCode = expectedResponseCommandCode;
            response.ExpectedSubAddress = expectedResponseSubAddress;
            response.ExpectedDataLength = expectedResponseDataLength;
        }
    }
}

namespace Melvitia.CommService.Logic.OperationThreads.SgxSensor
{
    public abstract class SgxSensorOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : OpThreadBase(operationId, cmdsTable, device)
    {
        /// <summary>
        /// Sends command code 1 to the given address with the zero sub-address and empty data; the
        /// response object is set to expect code 1 and 32 data bytes.
        /// </summary>
        public static Command CreateStartCommCmd(uint operationId, DeviceIdent deviceIdent, byte address)
            => new(operationId, deviceIdent,
                new SgxSensorProtocolRequest(address, 1, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY),
                new SgxSensorProtocolResponse { ExpectedCmdCode = 1, ExpectedDataLength = 32 });
    }
}

namespace Melvitia.CommService.Logic.OperationThreads.LoraSensor
{
    public abstract class LoraSensorOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
        : OpThreadBase(operationId, cmdsTable, device)
    {
        /// <summary>
        /// Same shape as the SGX start command, but with the LoRa request and response types.
        /// </summary>
        public static Command CreateStartCommCmd(uint operationId, DeviceIdent deviceIdent, byte address)
            => new(operationId, deviceIdent,
                new LoraSensorProtocolRequest(address, 1, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY),
                new LoraSensorProtocolResponse { ExpectedCmdCode = 1, ExpectedDataLength = 32 });
    }
}
