/*
 * Declares a callback-style REST client. Each verb method returns nothing and passes its outcome
 * to responseAction as a RestResult of the requested type. The overloads differ in whether they
 * take an id, an object body, or both, and all accept an optional extra URI segment and query
 * strings.
 */
using System;
using Newtonsoft.Json;

namespace BravaLor.Api.Rest
{
    /// <summary>
    /// This interface provides access to a RESTful service.
    /// </summary>
    public interface IRestHttpClient
    {
        void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string extraUrisegment = null, params string[] queryStrings);
        void GET<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings);
        void DELETE<TObjectType>(Action<RestResult<TObjectType>> responseAction, string id, string extraUrisegment = null, params string[] queryStrings);
        void POST<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string extraUrisegment = null, params string[] queryStrings);
        void PUT<TObjectType>(Action<RestResult<TObjectType>> responseAction, TObjectType obj, string id, string extraUrisegment = null, params string[] queryStrings);
    }
}
