// Stand-in for the Microsoft Graph authentication providers (Microsoft.Graph.Auth): the user name
// and password provider and the WithUsernamePassword request option. The provider gets its token
// from the given public client application (the sign-in stand-in) and keeps it for later requests.
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Microsoft.Graph.Auth
{
    class UsernamePasswordOption
    {
        public string Username;
        public SecureString Password;
    }

    public class UsernamePasswordProvider : IAuthenticationProvider
    {
        internal const string OptionKey = "Microsoft.Graph.Auth.UsernamePassword";
        readonly IPublicClientApplication clientApplication;
        readonly IEnumerable<string> scopes;
        /// <summary>
        /// The token is kept in this field and reused without an expiry check, whereas the real
        /// Microsoft.Graph.Auth provider asks MSAL's token cache first, which renews expired
        /// tokens.
        /// </summary>
        AuthenticationResult result;

        public UsernamePasswordProvider(IPublicClientApplication publicClientApplication, IEnumerable<string> scopes = null)
        {
            clientApplication = publicClientApplication;
            this.scopes = scopes;
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue(OptionKey, out var value) && value is UsernamePasswordOption option)
                result = await clientApplication.AcquireTokenByUsernamePassword(scopes, option.Username, option.Password).ExecuteAsync();
            if (result == null)
                throw new MsalUiRequiredException("user_null", "No user name and password were given for this request.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        }
    }

    public static class BaseRequestExtensions
    {
        public static T WithUsernamePassword<T>(this T baseRequest, string email, SecureString password) where T : IBaseRequest
        {
            baseRequest.MiddlewareOptions[UsernamePasswordProvider.OptionKey] = new UsernamePasswordOption { Username = email, Password = password };
            return baseRequest;
        }
    }
}
