/*
 * Base types for operation requests and replies. A request can carry the id and in-memory reply of
 * an earlier operation, and requests for secured devices add login credentials.
 */
using System.Text.Json.Serialization;

namespace Melvitia.CommService.Common;

public class OpRequestData
{
    public virtual void Verify() { }
    public bool StartCommSNCheckSkipRequested { get; set; }
    public uint? AncestorOperationId { get; set; }
    /// <summary>
    /// Not serialized to JSON, so it travels only with the in-memory request object.
    /// </summary>
    [JsonIgnore] public OpResponseData AncestorResponseData { get; set; }
}

public class OpResponseData { }

public class OpRequestDataWithSecureCommCredentials : OpRequestData
{
    public SecureCommCredentials SecureCommCredentials { get; set; }
}

public class SecureCommCredentials
{
    public enum PasswordTypeEnum { PlainText, Sha1Hex }

    public string Username { get; set; }
    public string Password { get; set; }
    public PasswordTypeEnum PasswordType { get; set; }
    public byte[] Sha1Pass { get; set; }
}
