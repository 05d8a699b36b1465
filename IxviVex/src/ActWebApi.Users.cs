/*
 * Looks up one user by fetching the whole user list from the configured web API endpoint and
 * matching it locally, first by email prefix and then by exact display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using static System.Net.WebRequestMethods;
using IxviVex.WebApi;

namespace IxviVex
{
    public partial class ActWebApi
    {
        public async Task<IxviVex.WebApi.User> GetUserByEmailPrefixOrName(string userLogonName)
        {
            string url = this.BaseUrl + this.BaseEndPoint + this.UserEndPoint;
            var client = new HttpClient();
            try
            {
                client.DefaultRequestHeaders.Accept.Clear();
                // Add an Accept header for JSON format.
                client.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue(("application/json")));
                // The Origin header carries the database name, not a URL.
                client.DefaultRequestHeaders.Add("Origin", this.ActDatabaseName);
                client.DefaultRequestHeaders.Authorization=
                new AuthenticationHeaderValue("Bearer", BearerToken);
                HttpResponseMessage response = await client.GetAsync(url);
                bool isSuccess = response.IsSuccessStatusCode;
                if (!isSuccess)
                {
                    // Any non-success status ends the lookup with a plain Exception, so callers
                    // get neither the status code nor the body.
                    throw new Exception();
                }

                string json = await response.Content.ReadAsStringAsync();

                List<User> deserializedUserList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<User>>(json);
                // StartsWith is case-sensitive, so "ann" matches an email beginning "anne." but
                // not "Anne."; an empty userLogonName matches the first user with any email.
                IxviVex.WebApi.User user = deserializedUserList.FirstOrDefault(p => p.email != null && p.email.StartsWith(userLogonName));
                if (user == null)
                {
                    // The display name must match exactly; if neither pass finds a user, null is
                    // returned.
                    user = deserializedUserList.FirstOrDefault(p => p.displayName == userLogonName);
                }
                return user;
            }
            finally
            {
                // The client is disposed whether the request succeeds or throws.
                client.Dispose();
            }
        }
    }
}
