/*
 * Names the four HTTP verbs the REST layer distinguishes.
 */
namespace BravaLor.Api.Rest
{
    public enum RequestType { DELETE, GET, POST, PUT }
}
