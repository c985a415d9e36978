/*
 * Identifies the device attached to a connection by trying one protocol after another until one
 * answers. Body takes the search order from the request or a default list and calls the ping
 * method for each type. It records each failure as a partial exception and reports progress after
 * every try. It ends with the identity of the first device that answered, or with one error
 * carrying all the partial failures. Each ping method works on a clone of the operation's
 * connection settings and returns a new identity of its own device type, with the serial number
 * read from the reply.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.UnknownDevice;
using Melvitia.CommunicationLibrary;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols;
using Melvitia.CommunicationLibrary.Protocols.CommeterProtocol;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.MultiloggerProtocol;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.SgxSensorProtocol;
using Melvitia.CommunicationLibrary.Protocols.OndraProtocols.LoraSensorProtocol;
using Melvitia.CommunicationLibrary.Protocols.RSLoggerProtocol;
using Melvitia.CommunicationLibraryCommon;
using Melvitia.CommunicationLibraryCommon.DeviceIdentification;
using Melvitia.CommunicationLibraryCommon.Protocols;
using Melvitia.CommunicationLibraryCommon.Protocols.OndraProtocols;
using Melvitia.CommService.Logic.OperationThreads.Multilogger;
using Melvitia.CommService.Logic.OperationThreads.LoraSensor;
using Melvitia.CommService.Logic.OperationThreads.SgxSensor;
using Melvitia.CommService.Common.OperationThreads.Multilogger;
using Melvitia.CommService.Common.OperationThreads.LoraSensor;
using Melvitia.CommService.Common.OperationThreads.SgxSensor;
using Melvitia.Exceptions.DevComm;
using Melvitia.Types;
using Melvitia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvitia.CommService.Logic.OperationThreads.UnknownDevice
{
	public class AutodetectPing : OpThreadBase
	{
		/// <summary>
		/// Only these four types may be tried; any other type in a requested or default order is
		/// dropped before the search starts.
		/// </summary>
		private static readonly HashSet<DevType> SUPPORTED_DEVTYPES = new HashSet<DevType>
		{
			DevType.MultiLogger,
			DevType.RSLogger,
			DevType.CommeterType,
			DevType.SgxSensorType
		};

		/// <summary>
		/// Must stay declared after SUPPORTED_DEVTYPES: static fields initialize in text order, and
		/// GetDefaultSearchOrderDevTypes reads that set, so moving this line above it would make
		/// the filter run against a null set.
		/// </summary>
		private static readonly List<DevType> DEFAULT_SEARCH_ORDER_DEVTYPES = GetDefaultSearchOrderDevTypes();

		public AutodetectPing(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
			: base(operationId, cmdsTable, device)
		{
		}

		/// <summary>
		/// No start sequence is tied to this operation, and StartComm throws NotSupportedException;
		/// each ping method sends its own first command.
		/// </summary>
		protected override bool IsAutoStartCommNeeded()
		{
			return false;
		}

		protected override bool StartComm()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Null request data is allowed, and Body then uses the default search order.
		/// </summary>
		protected override bool CanOpRequestDataBeNull()
		{
			return true;
		}

		protected override Type GetOpRequestDataType()
		{
			return typeof(AutodetectPingRequestData);
		}

		private AutodetectPingRequestData RequestData
		{
			get
			{
				return (AutodetectPingRequestData)requestData;
			}
		}

		/// <summary>
		/// B4 is not in SUPPORTED_DEVTYPES, so the resulting default order is RSLogger,
		/// SgxSensorType, CommeterType, MultiLogger.
		/// </summary>
		private static List<DevType> GetDefaultSearchOrderDevTypes()
		{
			return new List<DevType>
			{
				DevType.RSLogger,
				DevType.SgxSensorType,
				DevType.B4,
				DevType.CommeterType,
				DevType.MultiLogger
			}.Where(x => SUPPORTED_DEVTYPES.Contains(x)).ToList();
		}

		protected override void Body()
		{
			List<DevType> searchOrder;
			// The requested list is used only if it holds at least one supported type, and it is
			// filtered in its own order with duplicates kept. For example, [B4, CommeterType,
			// RSLogger] becomes [CommeterType, RSLogger], while [B4] alone falls back to the
			// default order.
			if (RequestData != null && RequestData.OrderAndLimitList.Exists(item => SUPPORTED_DEVTYPES.Contains(item)))
			{
				searchOrder = RequestData.OrderAndLimitList.Where(x => SUPPORTED_DEVTYPES.Contains(x)).ToList();
			}
			else
			{
				searchOrder = DEFAULT_SEARCH_ORDER_DEVTYPES;
			}
			List<DevCommException> partialPingExceptions = new List<DevCommException>();
			DeviceIdent devIdent = null;
			bool detected = false;
			int idx = 0;
			// The loop stops at the first device that answers, so later types in the order are not
			// pinged.
			while (idx < searchOrder.Count && !detected)
			{
				Exception exc = null;
				switch (searchOrder[idx])
				{
				case DevType.MultiLogger:
					detected = PingMultilogger(out devIdent, out exc);
					break;
				case DevType.RSLogger:
					detected = PingRSLogger(out devIdent, out exc);
					break;
				case DevType.CommeterType:
					detected = PingCommeter(out devIdent, out exc);
					break;
				case DevType.SgxSensorType:
					detected = PingSgxSensor(out devIdent, out exc);
					break;
				case DevType.B4:
					detected = PingLoraSensor(out devIdent, out exc);
					break;
				default:
					throw new InvalidOperationException(string.Format("AutodetectPing.Body: Not supported for device type {0}", searchOrder[idx]));
				}
				if (!detected)
				{
					// Each failed try is wrapped with its device type so the final error shows
					// which protocol failed and, through the inner exception, why.
					partialPingExceptions.Add(DevCommException.Create(string.Format("Partial ping for {0}. See inner exception.", searchOrder[idx]), exc));
				}
				// Progress is the share of tries done: with four types, after the second try the
				// ratio is 2 / 4 = 0.5. A true return ends Body at once without setting a result.
				if (SetOpProgressRatio((float)(idx + 1) / searchOrder.Count))
				{
					return;
				}
				idx++;
			}
			// A terminated operation gets no result, even if a device was detected.
			if (Terminated)
			{
				return;
			}
			if (detected)
			{
				AutodetectPingResponseData response = new AutodetectPingResponseData
				{
					DevIdent = devIdent
				};
				SetOpSuccDone(response);
				return;
			}
			// Reached only when no type answered; the partial exceptions are attached in search
			// order.
			DevCommException ex = DevCommException.Create(DevCommErrorEnum.ERR_UNABLE_TO_DETECT_CONNECTED_DEVICE);
			for (int i = 0; i < partialPingExceptions.Count; i++)
			{
				ex.AddRelatedException(partialPingExceptions[i]);
			}
			SetOpFailed(ex);
		}

		private bool PingRSLogger(out DeviceIdent devIdent, out Exception exc)
		{
			// The connection settings are cloned so the changes below leave the operation's own
			// DeviceIdent untouched. For an FTDI connection the baud rate is replaced with this
			// device type's default serial-port rate, while other connection types keep their
			// settings.
			ConnectionIdent connIdent = (ConnectionIdent)DeviceIdent.ConnIdent.Clone();
			if (connIdent is ConnectionIdentFtdid2xx connectionIdentFtdid2xx)
			{
				connectionIdentFtdid2xx.Baudrate = (uint)new RSLoggerIdent().GetDefaultConnectionIdentSerialPort.Baudrate;
			}
			devIdent = new RSLoggerIdent
			{
				ConnIdent = connIdent,
				ProtocolType = ProtocolTypesEnum.RSLogger
			};
			// RSLogger detection needs two replies. The first command must succeed before the
			// second is sent, and the serial number is decoded as BCD from the start of the second
			// reply's data.
			Command command = new Command(OperationId, devIdent, new RSLoggerProtocolRequest(7, byte.MaxValue, byte.MaxValue, byte.MaxValue), new RSLoggerProtocolResponse());
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			command = new Command(OperationId, devIdent, new RSLoggerProtocolRequest(3, 1, 0, byte.MaxValue), new RSLoggerProtocolResponse());
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			devIdent.SerialNumber = ConvertUtils.Numerics.BcdSnToInt(((RSLoggerProtocolResponse)command.Response).Packet.Data, 0);
			exc = null;
			return true;
		}

		private bool PingMultilogger(out DeviceIdent devIdent, out Exception exc)
		{
			ConnectionIdent connIdent = (ConnectionIdent)DeviceIdent.ConnIdent.Clone();
			if (connIdent is ConnectionIdentFtdid2xx connectionIdentFtdid2xx)
			{
				connectionIdentFtdid2xx.Baudrate = (uint)new MultiLoggerIdent().GetDefaultConnectionIdentSerialPort.Baudrate;
			}
			devIdent = new MultiLoggerIdent
			{
				ConnIdent = connIdent,
				ProtocolType = ProtocolTypesEnum.Multilogger
			};
			Command command = new Command(OperationId, devIdent, new MultiloggerProtocolRequest(0, 1, OndraProtoConsts.ADDRESS_ZERO, Consts.DATA_EMPTY, MultiloggerProtocolCmdGroupEnum.StdCmd), new MultiloggerProtocolResponse());
			// Sets the reply the response expects: command code 1, the zero sub-address and 56
			// data bytes.
			MultiloggerOpThread.EnterExpectedResponseParsToCmd(command, 1, OndraProtoConsts.ADDRESS_ZERO, 56);
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			devIdent.SerialNumber = new MultiloggerPingResponseData(((MultiloggerProtocolResponse)command.Response).Packet.Data).SerialNumber;
			exc = null;
			return true;
		}

		private bool PingCommeter(out DeviceIdent devIdent, out Exception exc)
		{
			ConnectionIdent connIdent = (ConnectionIdent)DeviceIdent.ConnIdent.Clone();
			if (connIdent is ConnectionIdentFtdid2xx connectionIdentFtdid2xx)
			{
				connectionIdentFtdid2xx.Baudrate = (uint)new CommeterIdent().GetDefaultConnectionIdentSerialPort.Baudrate;
			}
			devIdent = new CommeterIdent
			{
				ConnIdent = connIdent,
				ProtocolType = ProtocolTypesEnum.CommeterProtocol
			};
			Command command = new Command(OperationId, devIdent, new CommeterProtocolRequest(5, 31, 240), new CommeterProtocolResponse());
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			byte[] data = ((CommeterProtocolResponse)command.Response).Packet.Data;
			// A reply whose fifth data byte isn't 31 throws instead of returning false, so the
			// exception leaves Body and no further types are tried.
			if (data[4] != 31)
			{
				throw DevCommException.Create(DevCommErrorEnum.ERR_PROTOCOL_UNSUPPORTED_SWVERSION);
			}
			devIdent.SerialNumber = ConvertUtils.Numerics.BcdSnToInt(data, 0);
			exc = null;
			return true;
		}

		private bool PingSgxSensor(out DeviceIdent devIdent, out Exception exc)
		{
			ConnectionIdent connIdent = (ConnectionIdent)DeviceIdent.ConnIdent.Clone();
			if (connIdent is ConnectionIdentFtdid2xx connectionIdentFtdid2xx)
			{
				connectionIdentFtdid2xx.Baudrate = (uint)new SgxSensorIdent().GetDefaultConnectionIdentSerialPort.Baudrate;
			}
			devIdent = new SgxSensorIdent
			{
				ConnIdent = connIdent,
				ProtocolType = ProtocolTypesEnum.SgxSensor
			};
			// Reuses SgxSensorOpThread's start command with sender 0 and reads the serial number
			// through SgxSensorPingResponseData.
			Command command = SgxSensorOpThread.CreateStartCommCmd(OperationId, devIdent, 0);
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			devIdent.SerialNumber = new SgxSensorPingResponseData(((SgxSensorProtocolResponse)command.Response).Packet.Data).SerialNumber;
			exc = null;
			return true;
		}

		private bool PingLoraSensor(out DeviceIdent devIdent, out Exception exc)
		{
			ConnectionIdent connIdent = (ConnectionIdent)DeviceIdent.ConnIdent.Clone();
			if (connIdent is ConnectionIdentFtdid2xx connectionIdentFtdid2xx)
			{
				connectionIdentFtdid2xx.Baudrate = (uint)new LoraSensorIdent().GetDefaultConnectionIdentSerialPort.Baudrate;
			}
			devIdent = new LoraSensorIdent
			{
				ConnIdent = connIdent,
				ProtocolType = ProtocolTypesEnum.LoraSensor
			};
			// Follows the same pattern as the SGX sensor ping, using LoraSensorOpThread's start
			// command and LoraSensorPingResponseData.
			Command command = LoraSensorOpThread.CreateStartCommCmd(OperationId, devIdent, 0);
			WaitUntilCmdDone(command);
			if (!command.SuccDone)
			{
				exc = command.CommException;
				return false;
			}
			devIdent.SerialNumber = new LoraSensorPingResponseData(((LoraSensorProtocolResponse)command.Response).Packet.Data).SerialNumber;
			exc = null;
			return true;
		}

		protected override string GetThreadName()
		{
			return "AutodetectPing";
		}
	}
}
