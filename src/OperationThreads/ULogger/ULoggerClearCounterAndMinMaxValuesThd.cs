/*
 * Clears counters and min/max values on a ULogger device by sending one command with code 29. The
 * command's 4-byte sub-address is chosen from the request's switch, and its single data byte comes
 * from the request's channel mask. After the command completes, the operation is marked
 * successful.
 */
using Melvitia.CommService.Common;
using Melvitia.CommService.Common.OperationThreads.ULogger;
using Melvitia.CommunicationLibrary;
using Melvitia.CommunicationLibrary.DeviceIdentification;
using Melvitia.CommunicationLibrary.Protocols;
using Melvitia.CommunicationLibraryCommon.Protocols;
using Melvitia.Exceptions.DevComm;
using Melvitia.Types;
using System;

namespace Melvitia.CommService.Logic.OperationThreads.ULogger
{
	public class ULoggerClearCounterAndMinMaxValuesThd : ULoggerOpThread
	{
		public ULoggerClearCounterAndMinMaxValuesThd(uint operationId, CmdsTable cmdsTable, DeviceIdent device)
			: base(operationId, cmdsTable, device)
		{
		}

		private ULoggerClearCounterAndMinMaxValuesRequestData RequestData
		{
			get
			{
				return (ULoggerClearCounterAndMinMaxValuesRequestData)requestData;
			}
		}

		protected override Type GetOpRequestDataType()
		{
			return typeof(ULoggerClearCounterAndMinMaxValuesRequestData);
		}

		protected override string GetThreadName()
		{
			return "ULoggerClearCounterAndMinMaxValues";
		}

		protected override void Body()
		{
			byte[] subAddress = null;
			// NotDefined sends an all-zero sub-address, and the other two cases differ only in the
			// last byte, 1 or 2. Any other switch value throws before a command is built.
			switch (RequestData.Switch)
			{
			case ULoggerClearCounterAndMinMaxSwitchEnum.NotDefined:
				subAddress = new byte[4];
				break;
			case ULoggerClearCounterAndMinMaxSwitchEnum.ClearCounterAndMinMaxForParamsInUserGroup:
				subAddress = new byte[4]
				{
					0,
					0,
					0,
					1
				};
				break;
			case ULoggerClearCounterAndMinMaxSwitchEnum.ClearCounterAndMinMaxForEpChannels:
				subAddress = new byte[4]
				{
					0,
					0,
					0,
					2
				};
				break;
			default:
				throw new InvalidOperationException("ClearCounterAndMinMaxValuesThd.Body: unexpected RequestData.Switch value");
			}
			// The payload is one byte long and is filled from ChannelsMask starting at index 0.
			byte[] data = new byte[1];
			RequestData.ChannelsMask.CopyTo(data, 0);
			Command cmd = CreateCmdForOkResponse(29, subAddress, data);
			// SetOpSuccDone runs only when the wait returns false; a true return leaves the
			// operation's outcome to that call.
			if (!WaitUntilCmdDoneWithSetErrorToOperation(cmd))
			{
				SetOpSuccDone();
			}
		}
	}
}
