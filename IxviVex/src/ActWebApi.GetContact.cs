/*
 * Fetches one contact from the Act web API by id and turns the JSON reply into a Contact. Each
 * call builds its own HttpClient from the class's shared BaseUrl, endpoint, database name and
 * BearerToken. A 401 reply triggers AuthoriseAsync(true) and one retry; any other failure, or a
 * blank id, ends in an exception.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>Provides access to Act Web Api calls</summary>
    public partial class ActWebApi
    {
        /// <summary>Returns contact by Id</summary>
        /// <param name="contactId">Act contact Id</param>
        public async Task<Contact> GetContactAsync(string contactId)
        {
            // A null, empty or whitespace id sends no request and falls through to the exception
            // at the end.
            if (!string.IsNullOrWhiteSpace(contactId))
            {
                using (var client = new HttpClient())
                {
                    // The id goes in parentheses after the contact endpoint, so id "42" yields
                    // BaseUrl + BaseEndPoint + ContactEndPoint + "(42)".
                    var requestUri = BaseUrl + BaseEndPoint + ContactEndPoint + @"(" + contactId + @")";

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(@"application/json"));
                    client.DefaultRequestHeaders.Add(@"X-Act-Database", ActDatabaseName); //Optional, set to your database guid or name
                    // BearerToken is read at call time, so it must already hold a token, such as
                    // one set by AuthoriseAsync.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer", BearerToken);

                    var response = client.GetAsync(requestUri).Result; //GetAsync returns task

                    // The body is read before the status check so it can appear in the error
                    // message.
                    var responseJson = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var contact = JsonConvert.DeserializeObject<Contact>(responseJson);
                        return contact;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //First try a reauth
                        await AuthoriseAsync(true);

                        // After a forced reauthorisation the same request is sent once more; a
                        // second refusal is reported below.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer", BearerToken);
                        response = await client.GetAsync(requestUri);
                        responseJson = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                            return JsonConvert.DeserializeObject<Contact>(responseJson);
                    }

                    // Reached on any failure other than 401, or when the retry after
                    // reauthorisation also fails.
                    throw new Exception(string.Format(@"Error {0}, {1}", response.StatusCode, responseJson));
                }
            }

            // Only a blank id gets here, because every path inside the request block returns or
            // throws.
            throw new Exception(string.Format(@"No contact found with id ""{0}""", contactId));
        }

    }
}
