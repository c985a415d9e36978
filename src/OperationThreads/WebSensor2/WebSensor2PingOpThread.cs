/*
 * Holds static ping and login helpers that other operation threads reuse by passing in their own
 * command-creation and wait delegates, plus an operation that just pings. Ping sends the
 * start-comm command and parses the reply. PingWithLogin wraps a ping and an optional login into
 * one tightly coupled command, whose handler runs PingWithLoginInternal; results flow back through
 * captured locals. Ping and PingWithLogin return true when the caller must stop.
 * PingWithLoginInternal uses the opposite sense: true means success.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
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
	public class WebSensor2PingOpThread : WebSensor2OpThread
	{
        public WebSensor2PingOpThread(
            uint operationId,
            CmdsTable cmdsTable,
            DeviceIdent device)
            : base(operationId, cmdsTable, device)
		{}

        /// <summary>
        /// A plain ping needs no request parameters, so null request data is accepted.
        /// </summary>
        protected override bool CanOpRequestDataBeNull()
        {
            return true;
        }

        protected override bool IsAutoStartCommNeeded()
        {
            return false;
        }

        protected override void Body()
        {
            WebSensor2PingResponseData responseData;
            // setOpToDone is true and no serial-number check is requested.
            if (Ping( 
                CreateStartCommCmd, 
                CreCmd, 
                WaitUntilCmdDoneWithSetErrorToOperation, 
                out responseData,
                true,
                false,
                0))
            {
                return;
            }
            
            SetOpSuccDone(responseData);
        }

        /// <summary>
        /// Returns true when the wait reports an error, leaving responseData null. Otherwise it
        /// parses the reply and returns false. A serial-number mismatch throws
        /// WebSensor2WrongSerialNumber instead of returning.
        /// </summary>
        public static bool Ping(
            CreateStartCommCmdDelegate createStartCommCmd,
            CreCmdDelegate createCmd,
            WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
            out WebSensor2PingResponseData responseData,
            bool setOpToDone,
            bool serialNumberEqualityCheckRequested = false,
            int serialNumberForEqualityCheck = 0)
        {
            responseData = null;

            Command cmd = createStartCommCmd();
            if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone))
            {
                return true;
            }
            
            // The raw packet data of the start-comm reply is the ping payload that
            // WebSensor2PingResponseData parses.
            byte[] pingDataResponse = ((WebSensor2ProtocolResponse)cmd.Response).Packet.Data;
            
            responseData = new WebSensor2PingResponseData(pingDataResponse);
                
            if (serialNumberEqualityCheckRequested 
                && responseData.SerialNumber != serialNumberForEqualityCheck)
            {
                string messageAdd = $"Expected device SN: {serialNumberForEqualityCheck}, " +
                                    $"detected device SN: {responseData.SerialNumber}";
                throw DevCommException.Create(messageAdd, DevCommErrorEnum.WebSensor2WrongSerialNumber);
            }

            return false;
        }

        /// <summary>
        /// Returns true to tell the caller to stop, either because the wait recorded an error or
        /// because the command did not succeed. On false, respDt is set, and loginResult is set
        /// only if a login took place.
        /// </summary>
        public static bool PingWithLogin(
            OpRequestDataWithSecureCommCredentials reqDt,
            CreateStartCommCmdDelegate createStartCommCmd,
            CreateTightlyCoupledHandlerOnlyCmdDelegate createTightlyCoupledHandlerOnlyCmd,
            CreCmdDelegate creCmd,
            WaitUntilCmdDoneWithSetErrorToOperationDelegate waitUntilCmdDoneWithSetErrorToOperation,
            bool setOpToDone,
            out WebSensor2PingResponseData respDt,
            out (byte LogUser, byte UserR)? loginResult,
            bool serialNumberEqualityCheckRequested = false,
            int serialNumberForEqualityCheck = 0) 
        {
            loginResult = null;
            respDt = null;
            WebSensor2PingResponseData tmpPingResponseData = null;

            {
                (byte LogUser, byte UserR)? loginResultTmp = null;
                // The handler-only command does no exchange of its own. Its handler receives the
                // general command delegate and performs the ping and login through it.
                Command cmd = createTightlyCoupledHandlerOnlyCmd();

                cmd.TightlyCoupledHandler = (iCmd, iGeneralCommand) =>
                {
                    if (!PingWithLoginInternal(reqDt, iGeneralCommand,
                            createStartCommCmd, creCmd,
                            out tmpPingResponseData, out loginResultTmp, out var commException))
                    {
                        // A failed exchange becomes the command's error, which is how the wait
                        // below learns about it.
                        iCmd.SetError(commException);
                    }
                };

                if (waitUntilCmdDoneWithSetErrorToOperation(cmd, setOpToDone))
                {
                    return true;
                }

                // Even when the wait does not ask to stop, a command that did not succeed still
                // ends the helper with true.
                if (!cmd.SuccDone)
                {
                    return true;
                }

                // The captured locals are read only after the command has finished, once the
                // handler has assigned them.
                respDt = tmpPingResponseData;
                loginResult = loginResultTmp;
                // The check runs after the login, and respDt is non-null here because the handler
                // succeeded.
                if (serialNumberEqualityCheckRequested && respDt.SerialNumber != serialNumberForEqualityCheck)
                    throw DevCommException.Create($"Expected device SN: {serialNumberForEqualityCheck}, " +
                        $"detected device SN: {respDt.SerialNumber}", DevCommErrorEnum.WebSensor2WrongSerialNumber);
                
                return false;
            }
        }

        /// <summary>
        /// Returns true on success and false with commException set. Each command runs
        /// synchronously through generalCommand. Only two commands are sent: the ping, and the
        /// login if the device requests secure communication.
        /// </summary>
        public static bool PingWithLoginInternal(
            OpRequestDataWithSecureCommCredentials requestData,
            Command.GeneralCommandDelegate generalCommand,
            CreateStartCommCmdDelegate createStartCommCmd,
            CreCmdDelegate creCmd,
            out WebSensor2PingResponseData pingResponseData,
            out (byte LogUser, byte UserR)? loginResult,
            out Exception commException)
        {
            pingResponseData = null;
            loginResult = null;
            commException = null;

            // Executes one command through the general command delegate. Any exception is stored
            // on the command, so callers test SuccDone instead of catching.
            Action<Command> cmdExec = cmd =>
            {
                try
                {
                    generalCommand(cmd.DeviceIdent, cmd.Request, cmd.Response);
                }
                catch (Exception e)
                {
                    cmd.SetError(e);
                }
            };
            
            Command pingCmd = createStartCommCmd();
            cmdExec(pingCmd);

            if (!pingCmd.SuccDone)
            {
                commException = pingCmd.CommException;
                return false;
            }
            
            byte[] pingDataResponse = ((WebSensor2ProtocolResponse)pingCmd.Response).Packet.Data;
            pingResponseData = new WebSensor2PingResponseData(pingDataResponse);
            
            // The device does not require a login. This still counts as success, with loginResult
            // left null.
            if (!pingResponseData.SecureCommRequested)
            {
                return true;
            }

            // Request secure comm login
            if (requestData?.SecureCommCredentials == null)
            {
                // Secure communication was requested but the request carries no credentials, so
                // the exchange fails before any login is sent.
                commException = DevCommException.Create(DevCommErrorEnum.WebSensor2SecureCommCredentialsMissing);
                return false;
            }

            // 1. request parameters
            var requestDataBytes = new byte[52];
            
            // The login payload is 52 bytes: bytes 0 to 31 hold the UTF-8 username, zero-padded
            // and truncated (a 40-byte name keeps its first 32 bytes), and bytes 32 to 51 hold the
            // SHA1 answer. A null username is sent as all zeros.
            byte[] usernameBytes = Encoding.UTF8.GetBytes(requestData.SecureCommCredentials.Username ?? "");
            Array.Copy(usernameBytes, 0, requestDataBytes, 0, Math.Min(usernameBytes.Length, 32));
 
            // 2. stat
            byte[] stat = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
   
            // 3. password SHA1: either plain text password is provided (unzipped device adapter), or hex string (zipped device adapter)
            byte[] passSha1;
            {
                // Stays null only when a usable SHA1 hash was supplied. Any non-null value means a
                // hash must be computed from text.
                string passwordTxt = null;

                // A plain-text password is used directly, with null treated as an empty password.
                if (requestData.SecureCommCredentials.PasswordType == SecureCommCredentials.PasswordTypeEnum.PlainText)
                {
                    passwordTxt = requestData.SecureCommCredentials.Password ?? "";
                }
                else
                {
                    // Otherwise the supplied hash is used as it is, unless it is null or shorter
                    // than 20 bytes. In that case the code falls back to hashing an empty
                    // password.
                    if (requestData.SecureCommCredentials.Sha1Pass == null || requestData.SecureCommCredentials.Sha1Pass.Length < 20)
                    {
                        passwordTxt = ""; // password is empty
                    }

                    // assumes: requestData.SecureCommCredentials.PasswordType == SecureCommCredentials.PasswordTypeEnum.Sha1Hex
                    // password is the SHA1 password
                }

                if (passwordTxt != null) // requestData.SecureCommCredentials.PasswordType == SecureCommCredentials.PasswordTypeEnum.PlainText || Sha1Pass is empty
                {
                    // (password + stat) -> SHA1
                    byte[] passwordBytes = Encoding.UTF8.GetBytes(passwordTxt);                        
                        
                    // The password bytes are followed by the 8 stat bytes. For the password "ab"
                    // that gives 2 + 8 = 10 bytes to hash.
                    var passAndStat = new byte[passwordBytes.Length + stat.Length];
                    Array.Copy(passwordBytes, 0, passAndStat, 0, passwordBytes.Length);
                    Array.Copy(stat, 0, passAndStat, passwordBytes.Length, stat.Length);
                        
                    passSha1 = (new SHA1CryptoServiceProvider()).ComputeHash(passAndStat);
                }
                else
                {
                    // Copies the supplied hash. If it is longer than 20 bytes, all of its bytes go
                    // into the next hash.
                    passSha1 = new byte[requestData.SecureCommCredentials.Sha1Pass.Length];
                    requestData.SecureCommCredentials.Sha1Pass.CopyTo(passSha1, index: 0);
                }
            }

            // 4. hash(passSha1bin . NB) -> to device
            ArraySegment<byte> NB = pingResponseData.NB;

            // a) NB, password SHA1   -> bytes
            var logbytes = new byte[NB.Count + passSha1.Length];
            // The hash input is the device's NB bytes followed by the password hash. With a
            // 16-byte NB and a 20-byte hash it is 36 bytes.
            Array.Copy(NB.Array, NB.Offset, logbytes, 0, NB.Count);
            passSha1.CopyTo(logbytes, NB.Count);

            // b) SHA1 -> 32..51
            byte[] logbytesSHA = (new SHA1CryptoServiceProvider()).ComputeHash(logbytes);
            
            // SHA1 yields 20 bytes, which exactly fill bytes 32 to 51 of the payload.
            logbytesSHA.CopyTo(requestDataBytes, 32);

            // The login is command code 2 at the default address. It expects a 2-byte reply at the
            // default address.
            pingCmd = creCmd(new CreCmdArgs(2, CreCmdArgs.Defs.DefAddress,
                requestDataBytes,
                CreCmdArgs.Defs.DefAddress, 2));   
            
            cmdExec(pingCmd);
            
            if (!pingCmd.SuccDone)
            {
                var response =
                    (OndraProtocolWithPNResponse)pingCmd.Response;
                // Device error 188 is reported as wrong login credentials. Any other failure
                // passes on the command's own exception.
                if (response.IsError && response.Error == 188)
                {
                     commException = DevCommException.Create(DevCommErrorEnum.WebSensor2WrongLoginCredentials);
                }
                else
                {
                     commException = pingCmd.CommException;
                }

                return false;
            }

            byte[] loginBytes = ((WebSensor2ProtocolResponse)pingCmd.Response).Packet.Data;
            // The first two reply bytes become LogUser and UserR, in that order.
            loginResult = (loginBytes[0], loginBytes[1]);
 
            return true;
        }

        protected override string GetThreadName()
        {
            return "WebSensor2Ping";
        }
	}

}
