/*
 * Base class for ULogger operations. It builds ULogger protocol request/response commands with
 * sender byte 5, and it opens communication with a ping-and-login sequence whose response it
 * keeps. Every pushed command gets a handler that logs in again and resends when the device
 * answers with error code 188. Subclasses build their commands with the CreateCmd helpers, whose
 * expected-response fields let the response check its command code, sub-address and data length.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.ULogger;
using Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;
using Melvitia.CommunicationLibrary;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.ULoggerProtocol;
using Melvitia.CommunicationLibraryCommon.Protocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.Exceptions.DevComm;
using Melvitia.Types;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.ULogger
{
	public abstract class ULoggerOpThread : OpThreadBase
	{
		/// <summary>
		/// Stored only on the StartComm path that doesn't return early; until then it is null, and
		/// afterwards it keeps its last stored value.
		/// </summary>
		protected ULoggerPingResponseData LastStartCommResponseData { get; private set; }

		public ULoggerOpThread(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
			: base(operationId, cmdsTable, device)
		{
		}

		protected ULoggerPingResponseData GetLastStartCommResponseData()
		{
			return LastStartCommResponseData;
		}

		protected override bool StartComm()
		{
			return StartComm(true);
		}

		/// <summary>
		/// PingWithLogin receives this class's factory methods so it can build start, handler-only
		/// and echo-checked commands. The serial-number check is on when there is no request data
		/// or the request doesn't ask to skip it, and -1 is passed when DeviceIdent has no serial
		/// number. A true result is returned at once without storing the response; otherwise the
		/// response is stored and the result is the Terminated flag.
		/// </summary>
		protected bool StartComm(bool setOpToDone)
		{
			if (ULoggerPingOpThread.PingWithLogin((OpRequestDataWithSecureCommCredentials)requestData, CreateStartCommCmd, CreateTightlyCoupledHandlerOnlyCmd, CreateCmdExpectedSameCmdCodeAndSubAddressInResponse, WaitUntilCmdDoneWithSetErrorToOperation, setOpToDone, out var pingResponseData, out _, requestData == null || !requestData.StartCommSNCheckSkipRequested, DeviceIdent.SerialNumber ?? -1))
			{
				return true;
			}
			LastStartCommResponseData = pingResponseData;
			return Terminated;
		}

		/// <summary>
		/// The start command has code 1, a zero sub-address and no data. Its response must carry
		/// code 1 and the zero sub-address with 57 data bytes, and a 56-byte reply is also accepted
		/// through AlternativeExpectedDataLengths.
		/// </summary>
		public static Command CreateStartCommCmd(uint operationId, DeviceIdent deviceIdent, byte sender)
		{
			Command command = CreateCmdForOkResponse(operationId, deviceIdent, sender, 1, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY);
			EnterExpectedResponseParsToCmd(command, 1, OndraProtoConsts.ADDRESS_ZERO, 57);
			((ULoggerProtocolResponse)command.Response).AlternativeExpectedDataLengths = new int[1] { 56 };
			return command;
		}

		protected Command CreateStartCommCmd()
		{
			return CreateStartCommCmd(OperationId, DeviceIdent, 5);
		}

		/// <summary>
		/// Builds a command with no request and no response and with the last constructor argument
		/// true; it is one of the factories handed to PingWithLogin.
		/// </summary>
		protected Command CreateTightlyCoupledHandlerOnlyCmd()
		{
			return new Command(OperationId, DeviceIdent, null, null, true);
		}

		protected override Type GetOpRequestDataType()
		{
			return typeof(ULoggerRequestData);
		}

		/// <summary>
		/// A command that already carries a handler keeps it, so only commands without one get the
		/// re-login handler below.
		/// </summary>
		protected override void PrepareCmdBeforeCmdsTablePush(Command cmd)
		{
			if (cmd.TightlyCoupledHandler != null)
			{
				return;
			}
			cmd.TightlyCoupledHandler = delegate(Command iCmd, Command.GeneralCommandDelegate iGeneralCommand)
			{
				// Acts only on a failed command whose exception is a device error response with
				// code 188; any other failure passes through untouched.
				if (!iCmd.SuccDone && iCmd.CommException is DevCommException dex && dex.Error == DevCommErrorEnum.ERR_DEVICE_ERROR_RESPONSE_RECEIVED && dex.DeviceErrorResponseCode == 188)
				{
					// The login ping goes through iGeneralCommand, the same send delegate the
					// handler was given for the failed command.
					if (!ULoggerPingOpThread.PingWithLoginInternal((OpRequestDataWithSecureCommCredentials)requestData, iGeneralCommand, CreateStartCommCmd, CreateCmdExpectedSameCmdCodeAndSubAddressInResponse, out _, out _, out var exc))
					{
						// Missing-login and invalid-login errors replace the command's error,
						// wrapping its original exception. Other ping DevCommExceptions are only
						// attached to the original exception as related, and a result that isn't a
						// DevCommException changes nothing.
						if (exc is DevCommException ex)
						{
							if (ex.Error == DevCommErrorEnum.ERR_REQUIRED_DEVICE_LOGIN_NOT_SUPPLIED)
							{
								iCmd.SetError(DevCommException.Create(iCmd.CommException, DevCommErrorEnum.ERR_REQUIRED_DEVICE_LOGIN_NOT_SUPPLIED));
							}
							else if (ex.Error == DevCommErrorEnum.ERR_INVALID_DEVICE_LOGIN_SUPPLIED)
							{
								iCmd.SetError(DevCommException.Create(iCmd.CommException, DevCommErrorEnum.ERR_INVALID_DEVICE_LOGIN_SUPPLIED));
							}
							else
							{
								dex.AddRelatedException(ex);
							}
						}
					}
					else
					{
						// After a successful login the error is cleared and the original request
						// is sent again into the same response object, so the command ends with
						// the retry's result.
						iCmd.ResetError();
						iGeneralCommand(iCmd.DeviceIdent, iCmd.Request, iCmd.Response);
					}
				}
			};
		}

		/// <summary>
		/// Every ULogger command here is built by this static method, which lets the static
		/// CreateStartCommCmd use it without an instance.
		/// </summary>
		private static Command CreateCmdForOkResponse(uint operationId, DeviceIdent deviceIdent, byte sender, byte commandCode, byte[] subAddress, byte[] data)
		{
			return new Command(operationId, deviceIdent, new ULoggerProtocolRequest(sender, commandCode, subAddress, data), new ULoggerProtocolResponse());
		}

		protected Command CreateCmdForOkResponse(byte commandCode, byte[] subAddress, byte[] data)
		{
			// The instance overloads fix the sender at 5, and when an argument is left out they
			// use OndraProtoConsts.ADDRESS_ZERO for the sub-address and Consts.DATA_EMPTY for the
			// data.
			return CreateCmdForOkResponse(OperationId, DeviceIdent, 5, commandCode, subAddress, data);
		}

		protected Command CreateCmdForOkResponse(byte commandCode, byte[] subAddress)
		{
			return CreateCmdForOkResponse(commandCode, subAddress, Consts.DATA_EMPTY);
		}

		protected Command CreateCmdForOkResponse(byte commandCode)
		{
			return CreateCmdForOkResponse(commandCode, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY);
		}

		protected Command CreateCmd(byte commandCode, byte[] subAddress, byte[] data, byte expectedResponseCommandCode, byte[] expectedResponseSubAddress, int expectedResponseDataLength)
		{
			Command command = CreateCmdForOkResponse(commandCode, subAddress, data);
			EnterExpectedResponseParsToCmd(command, expectedResponseCommandCode, expectedResponseSubAddress, expectedResponseDataLength);
			return command;
		}

		protected Command CreateCmd(byte commandCode, byte[] subAddress, byte expectedResponseCommandCode, byte[] expectedResponseSubAddress, int expectedResponseDataLength)
		{
			return CreateCmd(commandCode, subAddress, Consts.DATA_EMPTY, expectedResponseCommandCode, expectedResponseSubAddress, expectedResponseDataLength);
		}

		protected Command CreateCmd(byte commandCode, byte expectedResponseCommandCode, byte[] expectedResponseSubAddress, int expectedResponseDataLength)
		{
			return CreateCmd(commandCode, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY, expectedResponseCommandCode, expectedResponseSubAddress, expectedResponseDataLength);
		}

		/// <summary>
		/// These overloads expect the response to echo the request's command code and sub-address,
		/// so only the data length is given. For example, code 12 with sub-address {0,0,0,1} must
		/// be answered with code 12 and {0,0,0,1}.
		/// </summary>
		protected Command CreateCmdExpectedSameCmdCodeAndSubAddressInResponse(byte commandCode, byte[] subAddress, byte[] data, int expectedResponseDataLength)
		{
			return CreateCmd(commandCode, subAddress, data, commandCode, subAddress, expectedResponseDataLength);
		}

		protected Command CreateCmdExpectedSameCmdCodeAndSubAddressInResponse(byte commandCode, byte[] subAddress, int expectedResponseDataLength)
		{
			return CreateCmd(commandCode, subAddress, Consts.DATA_EMPTY, commandCode, subAddress, expectedResponseDataLength);
		}

		protected Command CreateCmdExpectedSameCmdCodeAndSubAddressInResponse(byte commandCode, int expectedResponseDataLength)
		{
			return CreateCmd(commandCode, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY, commandCode, OndraProtoConsts.ADDRESS_ZERO, expectedResponseDataLength);
		}

		/// <summary>
		/// cmd.Response must be a ULoggerProtocolResponse; any other response type fails the cast
		/// with InvalidCastException.
		/// </summary>
		public static void EnterExpectedResponseParsToCmd(Command cmd, byte expectedResponseCommandCode, byte[] expectedResponseSubAddress, int expectedResponseDataLength)
		{
			ULoggerProtocolResponse uLoggerProtocolResponse = (ULoggerProtocolResponse)cmd.Response;
			uLoggerProtocolResponse.ExpectedCmdCode = expectedResponseCommandCode;
			uLoggerProtocolResponse.ExpectedSubAddress = expectedResponseSubAddress;
			uLoggerProtocolResponse.ExpectedDataLength = expectedResponseDataLength;
		}
	}
}
