// Stand-in for the Microsoft Authentication Library (MSAL.NET, Microsoft.Identity.Client): the public
// client members the sync program and its setup window call. It signs nobody in over the network.
// The accounts that have signed in on this machine are kept in a small JSON file (the token cache
// of this stand-in), so a sign-in made once is found again by a later silent sign-in:
//   path: environment variable MSAL_ACCOUNTS_FILE, else appSetting "MsalAccountsFile",
//         else <LocalApplicationData>/IxviVex/msal-accounts.json
//   format: { "accounts": [ { "username": "ann@contoso.example", "password": "optional" } ] }
// Silent sign-in succeeds only for an account in the file; any other gets MsalUiRequiredException.
// Interactive sign-in opens no window: it signs in the account given with WithAccount or
// WithLoginHint and records it; without one it fails with MsalClientException. Username/password
// sign-in succeeds for an account in the file whose password (when one is recorded) matches.
// Each access token names its account: "at." + base64(UTF-8 user name) + "." + a random part.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Identity.Client
{
    public interface IAccount
    {
        string Username { get; }
    }

    public interface IPublicClientApplication
    {
        Task<IEnumerable<IAccount>> GetAccountsAsync();
        Task RemoveAsync(IAccount account);
        AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
        AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
        AcquireTokenByUsernamePasswordParameterBuilder AcquireTokenByUsernamePassword(IEnumerable<string> scopes, string username, SecureString password);
    }

    public class PublicClientApplicationBuilder
    {
        string clientId;

        public static PublicClientApplicationBuilder Create(string clientId) => new PublicClientApplicationBuilder { clientId = clientId };

        /// <summary>
        /// The tenant is ignored in this stub; in MSAL it sets the tenant of the sign-in authority.
        /// </summary>
        public PublicClientApplicationBuilder WithTenantId(string tenantId) => this;

        public IPublicClientApplication Build()
        {
            if (string.IsNullOrWhiteSpace(clientId)) throw new MsalClientException("no_client_id", "A client id is required.");
            return new PublicClientApplication();
        }
    }

    class Account : IAccount
    {
        public string Username { get; set; }
    }

    class PublicClientApplication : IPublicClientApplication
    {
        static readonly object fileLock = new object();

        internal static string AccountsFile
        {
            get
            {
                var path = System.Environment.GetEnvironmentVariable("MSAL_ACCOUNTS_FILE");
                if (string.IsNullOrWhiteSpace(path)) path = ConfigurationManager.AppSettings["MsalAccountsFile"];
                if (string.IsNullOrWhiteSpace(path))
                    path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "IxviVex", "msal-accounts.json");
                return path;
            }
        }

        static JObject Load()
        {
            var file = AccountsFile;
            var data = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            if (!(data["accounts"] is JArray)) data["accounts"] = new JArray();
            return data;
        }

        static void Save(JObject data)
        {
            var file = AccountsFile;
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, data.ToString(Formatting.Indented));
        }

        static JObject Find(JObject data, string username) =>
            data["accounts"].OfType<JObject>().FirstOrDefault(a => string.Equals((string)a["username"], username, StringComparison.OrdinalIgnoreCase));

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            lock (fileLock)
            {
                IEnumerable<IAccount> accounts = Load()["accounts"].OfType<JObject>()
                    .Where(a => !string.IsNullOrWhiteSpace((string)a["username"]))
                    .Select(a => new Account { Username = (string)a["username"] }).ToList();
                return Task.FromResult(accounts);
            }
        }

        public Task RemoveAsync(IAccount account)
        {
            lock (fileLock)
            {
                var data = Load();
                var entry = account == null ? null : Find(data, account.Username);
                if (entry != null)
                {
                    entry.Remove();
                    Save(data);
                }
            }
            return Task.CompletedTask;
        }

        public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account) =>
            new AcquireTokenSilentParameterBuilder(() =>
            {
                lock (fileLock)
                {
                    if (account == null || Find(Load(), account.Username) == null)
                        throw new MsalUiRequiredException("user_null", "No account or login hint was passed to the AcquireTokenSilent call, or the account has not signed in.");
                    return Issue(account.Username, scopes);
                }
            });

        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes) =>
            new AcquireTokenInteractiveParameterBuilder(account =>
            {
                // MSAL opens a sign-in window or browser here; this stub shows none and throws
                // unless an account or login hint was given.
                if (account == null || string.IsNullOrWhiteSpace(account.Username))
                    throw new MsalClientException("no_account", "The sign-in window is not available here: give the account to sign in, or add it to " + AccountsFile + ".");
                lock (fileLock)
                {
                    var data = Load();
                    if (Find(data, account.Username) == null)
                    {
                        ((JArray)data["accounts"]).Add(new JObject { ["username"] = account.Username });
                        Save(data);
                    }
                }
                return Issue(account.Username, scopes);
            });

        public AcquireTokenByUsernamePasswordParameterBuilder AcquireTokenByUsernamePassword(IEnumerable<string> scopes, string username, SecureString password) =>
            new AcquireTokenByUsernamePasswordParameterBuilder(() =>
            {
                lock (fileLock)
                {
                    var entry = Find(Load(), username);
                    var recorded = (string)entry?["password"];
                    var given = password == null ? null : new NetworkCredential("", password).Password;
                    if (entry == null || (recorded != null && recorded != given))
                        throw new MsalUiRequiredException("invalid_grant", "The user name or password is incorrect.");
                    return Issue(username, scopes);
                }
            });

        AuthenticationResult Issue(string username, IEnumerable<string> scopes)
        {
            var token = "at." + Convert.ToBase64String(Encoding.UTF8.GetBytes(username)) + "." + Guid.NewGuid().ToString("N");
            var now = DateTimeOffset.Now;
            return new AuthenticationResult(token, false, username, now.AddHours(1), now.AddHours(1), null, new Account { Username = username }, null, scopes, Guid.NewGuid());
        }
    }

    public abstract class AbstractAcquireTokenParameterBuilder
    {
        protected Func<AuthenticationResult> run;
        public Task<AuthenticationResult> ExecuteAsync() => Task.Run(run);
    }

    public class AcquireTokenSilentParameterBuilder : AbstractAcquireTokenParameterBuilder
    {
        internal AcquireTokenSilentParameterBuilder(Func<AuthenticationResult> run) { this.run = run; }
    }

    public class AcquireTokenByUsernamePasswordParameterBuilder : AbstractAcquireTokenParameterBuilder
    {
        internal AcquireTokenByUsernamePasswordParameterBuilder(Func<AuthenticationResult> run) { this.run = run; }
    }

    public class AcquireTokenInteractiveParameterBuilder : AbstractAcquireTokenParameterBuilder
    {
        IAccount account;

        internal AcquireTokenInteractiveParameterBuilder(Func<IAccount, AuthenticationResult> signIn) { run = () => signIn(account); }

        public AcquireTokenInteractiveParameterBuilder WithAccount(IAccount account)
        {
            this.account = account;
            return this;
        }

        public AcquireTokenInteractiveParameterBuilder WithLoginHint(string loginHint)
        {
            account = account ?? new Account { Username = loginHint };
            return this;
        }

        /// <summary>
        /// The window handle is ignored in this stub; MSAL uses it to parent the sign-in window.
        /// </summary>
        public AcquireTokenInteractiveParameterBuilder WithParentActivityOrWindow(IntPtr window) => this;

        /// <summary>
        /// The prompt is ignored in this stub; with MSAL, ForceLogin asks for credentials again.
        /// </summary>
        public AcquireTokenInteractiveParameterBuilder WithPrompt(Prompt prompt) => this;
    }

    public struct Prompt
    {
        readonly string name;
        Prompt(string name) { this.name = name; }
        public static readonly Prompt ForceLogin = new Prompt("login");
        public override string ToString() => name;
    }

    public class AuthenticationResult
    {
        /// <summary>
        /// This stub keeps only the token, expiry and account; MSAL's result also gives the scopes,
        /// tenant, ID token and correlation id.
        /// </summary>
        public AuthenticationResult(string accessToken, bool isExtendedLifeTimeToken, string uniqueId, DateTimeOffset expiresOn, DateTimeOffset extendedExpiresOn,
            string tenantId, IAccount account, string idToken, IEnumerable<string> scopes, Guid correlationId)
        {
            AccessToken = accessToken;
            ExpiresOn = expiresOn;
            Account = account;
        }

        public string AccessToken { get; }
        public DateTimeOffset ExpiresOn { get; }
        public IAccount Account { get; }
    }

    public class MsalException : Exception
    {
        /// <summary>
        /// The error code is dropped in this stub; MSAL exposes it as ErrorCode.
        /// </summary>
        public MsalException(string errorCode, string errorMessage) : base(errorMessage) { }
    }

    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }

    public class MsalServiceException : MsalException
    {
        public MsalServiceException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }

    public class MsalUiRequiredException : MsalServiceException
    {
        public MsalUiRequiredException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }
}
