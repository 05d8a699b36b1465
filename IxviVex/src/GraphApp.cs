using Microsoft.Identity.Client;

namespace IxviVex
{
    /// <summary>
    /// The Microsoft sign-in application the Graph client uses, and the header and body types its
    /// requests ask for.
    /// </summary>
    public static class GraphApp
    {
        public static string ClientId { get; set; }

        /// <summary>
        /// A public client for ClientId. Signed-in accounts live in the sign-in library's cache, so
        /// each new client finds them.
        /// </summary>
        public static IPublicClientApplication PublicClientApp => PublicClientApplicationBuilder.Create(ClientId).Build();

        public const string RequestHeaderType = "Bearer";

        public const string RequestTextBodyType = "text";
    }
}
