/*
 * Runs a ping followed by a secure login and returns the user values the device assigns. The
 * operation fails with AlreadyLoggedIn when the device does not ask for secure communication. The
 * exchange is delegated to WebSensor2PingOpThread.PingWithLogin with this thread's command
 * helpers.
 */
using System;
using System.Collections.Generic;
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
using Melvitia.CommService.Common.OperationThreads.WebSensor2;
using System.Security.Cryptography;

namespace Melvitia.CommService.Logic.OperationThreads.WebSensor2
{
    public class WebSensor2LoginOpThread : WebSensor2OpThread
    {
        public WebSensor2LoginOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
        { }

        private WebSensor2LoginRequestData RequestData => (WebSensor2LoginRequestData) requestData;

        protected override Type GetOpRequestDataType()
        {
            return typeof(WebSensor2LoginRequestData);
        }

        protected override string GetThreadName()
        {
            return nameof(WebSensor2LoginOpThread);
        }

        /// <summary>
        /// Auto start-comm is turned off because PingWithLogin sends the start-comm (ping) command
        /// itself, inside its tightly coupled command.
        /// </summary>
        protected override bool IsAutoStartCommNeeded()
        {
            return false;
        }

        protected override void Body()
        {
            // The serial-number check is on unless the request asks to skip it. When DeviceIdent
            // has no serial number, -1 is used as the expected value. setOpToDone is true, so a
            // failed wait finishes the operation.
            if (WebSensor2PingOpThread.PingWithLogin(RequestData, 
                CreateStartCommCmd, CreateTightlyCoupledHandlerOnlyCmd, CreCmd, WaitUntilCmdDoneWithSetErrorToOperation, true, 
                out var pingData, out var loginResult, 
                requestData?.StartCommSNCheckSkipRequested != true, DeviceIdent.SerialNumber ?? -1)) 
                return;
            
            // When secure communication is not requested, no login is sent and loginResult stays
            // null. Throwing here keeps loginResult.Value below from being read on null.
            if (!pingData.SecureCommRequested) 
                throw DevCommException.Create(DevCommErrorEnum.AlreadyLoggedIn);
            
            // LogUser and UserR are the first two bytes of the device's login reply.
            var responseData = new WebSensor2LoginResponseData()
            {
                LogUser = loginResult.Value.LogUser,
                UserR = loginResult.Value.UserR,
            };
            SetOpSuccDone(responseData);
        }
    }
}
