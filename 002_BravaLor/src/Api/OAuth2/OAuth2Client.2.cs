using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BravaLor.Api.OAuth2
{
    /// <summary>
    /// Lists the four OAuth2 grant types a client can be configured with.
    /// </summary>
    public enum GrantType { AuthorizationCode, Implicit, ResourceOwnerPasswordCredentials, ClientCredentials }
    public delegate void LogEventHandler(string Log);
}
