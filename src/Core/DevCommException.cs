/*
 * The exception type for device communication. It carries an error code, an optional device error
 * response code and a list of related exceptions. Instances are built only through the Create
 * overloads, since the constructor is private.
 */
using System;
using System.Collections.Generic;

namespace Melvitia.Exceptions.DevComm;

public enum DevCommErrorEnum
{
    General,
    ConnectionFailed,
    TransferTimeout,
    InvalidCrc,
    InvalidResponse,
    DeviceError,
    /// <summary>
    /// An alias of DeviceError (5), and the members after it continue from 6. For value 5, ToString
    /// may return either name, which also affects the message built by Create(error).
    /// </summary>
    ERR_DEVICE_ERROR_RESPONSE_RECEIVED = DeviceError,
    ConnectionIdRetrievalTransferTimeout,
    ConnectionIdRetrievalInvalidCrc,
    AlreadyLoggedIn,
    DeviceInPCSetupMode,
    DeviceInFlashingMode,
    DeviceNotInPCSetupMode,
    SetupActModeIsNotSetCorrectly,
    FlashingModeIsNotStoppedCorrectly,
    WebSensor2SecureCommCredentialsMissing,
    WebSensor2WrongLoginCredentials,
    WebSensor2WrongSerialNumber,
    WebSensor2WriteToRtcRtcIsNotAlignedAfterMaxNOfWrites,
    WebS2EditKeepingNConfMismatch,
    ULoggerWrongSerialNumber,
    ERR_REQUIRED_DEVICE_LOGIN_NOT_SUPPLIED,
    ERR_INVALID_DEVICE_LOGIN_SUPPLIED,
    ERR_PROTOCOL_UNSUPPORTED_SWVERSION,
    ERR_UNABLE_TO_DETECT_CONNECTED_DEVICE,
}

public class DevCommException : Exception
{
    public DevCommErrorEnum Error { get; }
    public byte? DeviceErrorResponseCode { get; set; }
    public List<Exception> RelatedExceptions { get; } = new();

    private DevCommException(string message, Exception innerException, DevCommErrorEnum error)
        : base(message, innerException)
    {
        Error = error;
    }

    /// <summary>
    /// The message is the enum name; for example, Create(DevCommErrorEnum.InvalidCrc) has the
    /// message "InvalidCrc".
    /// </summary>
    public static DevCommException Create(DevCommErrorEnum error)
        => new(error.ToString(), null, error);
    public static DevCommException Create(string message, DevCommErrorEnum error)
        => new(message, null, error);
    /// <summary>
    /// The message is the code plus the inner message, e.g. "TransferTimeout: &lt;inner text&gt;".
    /// A null inner exception leaves only "TransferTimeout: ".
    /// </summary>
    public static DevCommException Create(Exception innerException, DevCommErrorEnum error)
        => new($"{error}: {innerException?.Message}", innerException, error);
    /// <summary>
    /// Overloads without an error code use General.
    /// </summary>
    public static DevCommException Create(string message)
        => new(message, null, DevCommErrorEnum.General);
    public static DevCommException Create(string message, Exception innerException)
        => new($"{message} {innerException?.Message}", innerException, DevCommErrorEnum.General);

    public void AddRelatedException(Exception exception)
        => RelatedExceptions.Add(exception);
}
