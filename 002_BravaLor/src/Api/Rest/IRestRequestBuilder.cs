/*
 * Builds the URL of one resource of type T by id.
 */
namespace BravaLor.Api.Rest
{
    public interface IRestRequestBuilder
    {
        string BuildScalarUrl<T>(string id, string extraUrisegment = null, params string[] queryStrings);
    }
}
