/*
 * Uploads a file as an attachment on a history record and deletes attachments through a web API
 * that uses a bearer token. Each public method calls a private overload with retry turned on. That
 * overload authorises, builds the request URL from BaseUrl, BaseEndPoint and AttachmentEndPoint
 * plus query parameters, and sends the request on its own HttpClient. On a 401 reply it calls
 * AuthoriseAsync(true), then calls itself once with retry turned off. Upload failures are thrown
 * as exceptions, while delete failures are logged and returned as false.
 */
using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class ActWebApi
    {
        // eg add an attachment
        public async Task<Attachment> CreateHistoryAttachmentAsync(History NewHistory, string fileName)
        {
            // Passing true allows a single retry on an unauthorised reply; all request work
            // happens in the private overload.
            return await CreateHistoryAttachmentAsync(NewHistory, fileName, true);
        }

        private async Task<Attachment> CreateHistoryAttachmentAsync(History NewHistory, string fileName, bool retryOnUnauthorized)
        {
            // Stays null when the success body deserialises to null.
            Attachment attachment = null;

            try
            {
                // Awaited before the headers are built, so the Authorization header below reads
                // BearerToken only after this call completes.
                await AuthoriseAsync();

                // A new client is made for each call and disposed in the outer finally; a retry
                // creates and disposes its own.
                HttpClient httpClient = new HttpClient();

                try
                {
                    // create url
                    string requestUri =
                        BaseUrl +
                        BaseEndPoint +
                        AttachmentEndPoint +
                         "?parentRecordType=" + "history" +
                         "&parentRecordId=" + "" + NewHistory.id;

                    // With NewHistory.id equal to 42, the URL above ends in
                    // ?parentRecordType=history&parentRecordId=42.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    // do the actual call
                    MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();

                    // File.ReadAllBytes loads the whole file into memory, so a missing or
                    // unreadable file throws before any request is sent.
                    try
                    {
                        // open and send the file as binary content
                        ByteArrayContent byteArrayContent = new ByteArrayContent(File.ReadAllBytes(fileName));

                        try
                        {
                            byteArrayContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/octet-stream");
                            // The part is named "file", and its file name is fileName exactly as
                            // passed, so a full path is sent as given.
                            multipartFormDataContent.Add(byteArrayContent, "file", fileName);

                            // post the file
                            var webCallTask = httpClient.PostAsync(requestUri, multipartFormDataContent);

                            // Awaiting here first means that .Result below reads a completed task
                            // and does not block.
                            await webCallTask;

                            var webCallResult = webCallTask.Result;

                            // The body is read before the status check so that the error path can
                            // put it into the exception message.
                            var responseString = await webCallResult.Content.ReadAsStringAsync();

                            if (webCallResult.IsSuccessStatusCode)
                            {
                                var attachmentrespone = JsonConvert.DeserializeObject<AttachmentResponse>(responseString);

                                attachment = attachmentrespone != null ? attachmentrespone.attachment : null;
                            }
                            else
                            {
                                if (webCallResult.StatusCode == HttpStatusCode.Unauthorized && retryOnUnauthorized)
                                {
                                    await AuthoriseAsync(true);

                                    // Only one retry is made: a second unauthorised reply is
                                    // raised as an error below.
                                    attachment = await CreateHistoryAttachmentAsync(NewHistory, fileName, false);
                                }
                                else
                                {
                                    // Any other failure is raised with the status code and the
                                    // response body, so callers must catch it.
                                    throw new Exception(String.Format("Error: {0} {1}", webCallResult.StatusCode, responseString));
                                }
                            }
                        }
                        finally
                        {
                            // These finally blocks dispose the content and then the client,
                            // innermost first. A retry runs inside them, so disposal waits until
                            // the retry returns.
                            if (byteArrayContent != null)
                            {
                                byteArrayContent.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (multipartFormDataContent != null)
                        {
                            multipartFormDataContent.Dispose();
                        }
                    }
                }
                finally
                {
                    if(httpClient != null)
                    {
                        httpClient.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so errors from authorisation, file reading, the request or
                // the thrown status reach the caller with their original stack trace.
                throw;
            }

            return attachment;
        }

        // eg delete an attachment
        public async Task<bool> DeleteAttachmentAsync(string parentRecordType, string recordId)
        {
            // Passing true allows a single retry on an unauthorised reply.
            return await DeleteAttachmentAsync(parentRecordType, recordId, true);
        }

        private async Task<bool> DeleteAttachmentAsync(string parentRecordType, string recordId, bool retryOnUnauthorized)
        {
            bool success;

            try
            {
                // Awaited first so that the Authorization header below reads BearerToken after
                // authorisation.
                await AuthoriseAsync();

                HttpClient httpClient = new HttpClient();

                try
                {
                    // create url
                    string requestUri =
                        BaseUrl +
                        BaseEndPoint +
                        AttachmentEndPoint +
                         "?parentRecordType=" + parentRecordType +
                         "&recordId=" + recordId;

                    // The query uses the key recordId, not upload's parentRecordId. For example,
                    // type history and id 7 give ?parentRecordType=history&recordId=7.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    // do the actual call
                    var webCallTask = httpClient.DeleteAsync(requestUri);

                    await webCallTask;

                    HttpResponseMessage httpResponseMessage = webCallTask.Result;

                    // Any 2xx status counts as success, and the response body is not read in that
                    // case.
                    if (httpResponseMessage.IsSuccessStatusCode)
                    {
                        success = true;
                    }
                    else
                    {
                        if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized && retryOnUnauthorized)
                        {
                            await AuthoriseAsync(true);

                            // As with upload, one retry is made after a fresh sign-in; a second
                            // unauthorised reply is reported as false below.
                            success = await DeleteAttachmentAsync(parentRecordType, recordId, false);
                        }
                        else
                        {
                            // Other failures are logged and reported as false rather than
                            // thrown, unlike the upload path.
                            var responseString = await httpResponseMessage.Content.ReadAsStringAsync();

                            if (responseString != null)
                            {
                                // Only the response body is logged; the status code is not part of
                                // the message.
                                Logging.WriteLine(responseString, null, true, true, false, null);
                            }

                            success = false;
                        }
                    }
                }
                finally
                {
                    if (httpClient != null)
                    {
                        httpClient.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Every branch above assigns success, so the compiler accepts it without an initial
            // value.
            return success;
        }
    }
}
