using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BravaLor.Datasource2
{
    /// <summary>
    /// A datasource signing in with OAuth tokens. InitializeDatasource takes AccessToken and
    /// RefreshToken from the settings JSON, ignoring case; when there is no access token it gets new tokens
    /// through GetTokens(mRefreshToken), whose answer becomes mAccessToken.
    /// </summary>
    public abstract class TDatasourceBaseOAuth : TDatasourceBase
    {
        protected string mAccessToken = "";
        protected string mRefreshToken = "";

        /// <summary>
        /// Exchanges the refresh token for new tokens and returns the access token.
        /// </summary>
        protected abstract string GetTokens(string aRefreshToken);

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            JObject lSettings = JsonConvert.DeserializeObject<JObject>(aJsonDatasourceSettings);
            mAccessToken = (string)lSettings?.GetValue("AccessToken", StringComparison.OrdinalIgnoreCase) ?? "";
            mRefreshToken = (string)lSettings?.GetValue("RefreshToken", StringComparison.OrdinalIgnoreCase) ?? "";
            if (string.IsNullOrEmpty(mAccessToken))
            {
                mAccessToken = GetTokens(mRefreshToken) ?? "";
            }
        }
    }
}
