using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PstEngine
{
    class OAuth2Config
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TokenEndpoint { get; set; }
        public string Scope { get; set; }
        // Callers hand the refresh token over in this field.
        public string CodeVerifier { get; set; }
    }

    class TokenResponse
    {
        public string access_token { get; set; }
    }

    static class TokenManager
    {
        public static Task<TokenResponse> RefreshTokenAsync(string provider, OAuth2Config config)
        {
            Logger.LogInfo($"Refreshing {provider} access token");
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = config.CodeVerifier,
                ["client_id"] = config.ClientId,
                ["client_secret"] = config.ClientSecret
            };
            if (!string.IsNullOrEmpty(config.Scope))
                form["scope"] = config.Scope;
            return RequestTokenAsync(config.TokenEndpoint, form);
        }

        public static async Task<TokenResponse> RequestTokenAsync(string tokenEndpoint, Dictionary<string, string> form)
        {
            using var client = new HttpClient();
            var response = await client.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Token request to {tokenEndpoint} failed ({(int)response.StatusCode}): {body}");
            return JsonConvert.DeserializeObject<TokenResponse>(body);
        }
    }
}
