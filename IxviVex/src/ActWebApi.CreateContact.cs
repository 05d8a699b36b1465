/*
 * Creates a contact by POSTing the serialized object as JSON to the configured contact endpoint
 * with the current bearer token, and returns the deserialized response. Failures surface as
 * HttpRequestException. Messages containing "unauthorized" become a plain Exception carrying the
 * request and response JSON. Other failures trigger reauthorisation through AuthoriseAsync(true)
 * followed by a recursive retry. The static RetryCount, shared by every instance, bounds those
 * retries and is reset on success and in finally.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxviVex.WebApi;

namespace IxviVex {
    ///<summary>
    /// Class that provides a wrapper for various methods related to calling a WebApi.
    ///</summary>
    public partial class ActWebApi {

        #region Contact Methods

        ///<summary>
        /// Asynchronous method to create a new Contact record in Act! WebApi.
        ///</summary> 
        ///<returns>
        /// The <c>Contact</c> object containing the newly-created record, or <c>null</c> if the request did not succeed.
        ///</returns>
        public async Task<Contact> CreateContactAsync(Contact NewContact)
        {
            // Declared outside the try so the catch block can include both payloads in its error
            // message; they stay empty if the failure happens before they are set.
            string JSONResponse = "";
            string JSONRequest = "";

            // Stays null unless a successful response is deserialized.
            Contact _createdContact = null;

            using (HttpClient _client = new HttpClient())
            {
                try
                {
                    // Plain concatenation, so the three parts must carry their own separating
                    // slashes.
                    string _url = this.BaseUrl + this.BaseEndPoint + this.ContactEndPoint;

                    _client.DefaultRequestHeaders.Accept.Clear();

                    _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                    // Null properties are left out of the body rather than sent as JSON nulls.
                    JSONRequest = JsonConvert.SerializeObject(NewContact, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    StringContent _string = new StringContent(JSONRequest, Encoding.UTF8, "application/json");

                    var _response = await _client.PostAsync(_url, _string);

                    // The body is read before the status check so it is still available to the
                    // catch block when the check throws.
                    JSONResponse = await _response.Content.ReadAsStringAsync();

                    _response.EnsureSuccessStatusCode();

                    ActWebApi.RetryCount = 0;

                    if (_response.IsSuccessStatusCode)
                    {
                        _createdContact = JsonConvert.DeserializeObject<Contact>(JSONResponse);
                    }
                }
                catch (HttpRequestException _ex)
                {
                    // Ordinal, case-sensitive substring match on the exception text; errors
                    // matched here are not retried.
                    if (!String.IsNullOrWhiteSpace(_ex.Message) && _ex.Message.Contains("unauthorized"))
                    {
                        StringBuilder _error = new StringBuilder();
                        _error.AppendLine(_ex.Message);
                        _error.AppendLine("JSON Request: " + JSONRequest);
                        _error.AppendLine("JSON Response: " + JSONResponse);
                        throw new Exception(_error.ToString());
                    }

                    // Allows up to three reauthorise-and-retry rounds, counted on the static
                    // field.
                    if (ActWebApi.RetryCount < 3)
                    {
                        ActWebApi.RetryCount++;

                        string _reauth = await this.AuthoriseAsync(true);

                        if (!(String.IsNullOrWhiteSpace(_reauth)))
                        {
                            // Retries with the same contact; an empty token skips this and falls
                            // through to the rethrow.
                            return await this.CreateContactAsync(NewContact);
                        }
                    }

                    throw _ex;
                }
                finally
                {
                    // Runs on every exit path, including after the recursive call has returned.
                    ActWebApi.RetryCount = 0;
                }
            }

            return _createdContact;
        }
        #endregion Contact Methods

        #region History Methods

        //Create History Methods


        #endregion History Methods
    }
}
