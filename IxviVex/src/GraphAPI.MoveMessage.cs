/*
 * Looks up a mail folder and moves a message to another folder through Microsoft Graph HTTP calls,
 * forcing TLS 1.2 for each request. Both public methods build a URL with GetEndPointURL, send the
 * request with a bearer token, and turn a success body into a Graph object through
 * ResponseHandler. Any missing response or failure status gives a null result.
 */
using Microsoft.Graph;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{
	public partial class GraphAPI
	{
		public async Task<MailFolder?> GetMailFolderByName(string folderName)
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			Logging.WriteLine("\t\t Getting mail folder " + folderName + ".", null, true, false, false, null);
			// The folder name becomes the last path segment, so "Inbox" yields the mail folders
			// endpoint followed by "/Inbox".
			string url = GetEndPointURL(graphAPIEndpoint_MailFolders, true) + "/" + folderName;
			MailFolder? mailFolder = null;
			ResponseHandler responseHandler = new ResponseHandler(new Serializer());
			HttpResponseMessage response = await this.GetHttpResponseWithToken(url, doNotWriteToLogOnHttpTimeout: false, doNotWriteToLogOnHttpConnectionError: false);
			// GetHttpResponseWithToken can return null, and the caller then gets null with no
			// further logging here.
			if (response == null)
				return null;
			string respString = await response.Content.ReadAsStringAsync();
			// Statuses that are successful but not 200, such as 201, are logged here and are still
			// deserialized by the next branch.
			if (response.StatusCode != HttpStatusCode.OK)
			{
				Logging.Write(string.Format("response.IsSuccessStatusCode: {0}\nresponse.StatusCode: {1}", response.IsSuccessStatusCode, response.StatusCode), false, false, false);
			}
			if (response.IsSuccessStatusCode)
			{
				mailFolder = await responseHandler.HandleResponse<MailFolder>(response);
			}
			else
			{
				// The error body from Graph is written to the log so the failure reason can be
				// seen.
				string errorString = response.Content.ReadAsStringAsync().Result;
				Logging.WriteLine();
				Logging.WriteLine(errorString, null, true, true, false, null);
				mailFolder = null;
			}
			return mailFolder;
		}

		/// <summary>
		/// Odata requests can only move one object at a time. Microsoft says we can do a batch for a whole bunk of these.
		/// Not implementing this for now.
		/// See: "https://learn.microsoft.com/en-us/graph/json-batching?tabs=http"
		/// </summary>
		public async Task<Message?> MoveMailMessage(Message message, string destinationFolderId)
		{
			Message? responseValue = null;
			string json = "{ 'destinationId':'" + destinationFolderId + "' }";
			ResponseHandler responseHandler = new ResponseHandler(new Serializer());
			// The endpoint string is used as a format string, and its placeholder receives the
			// message id.
			HttpResponseMessage response = await this.PostHttpResponseWithToken(string.Format(GetEndPointURL(graphAPIEndpoint_MoveMessageValue, true), message.Id), json);
			string respString;
			// A null response or a failure status leaves responseValue null, which is what the
			// caller receives.
			if (response != null && response.IsSuccessStatusCode)
			{
				responseValue = await responseHandler.HandleResponse<Message>(response);
			}
			else if (response != null)
			{
				respString = await response.Content.ReadAsStringAsync();
			}
			return responseValue;
		}

		#region API (custom)

		/// <summary>
		/// Sends a <see cref="HttpResponseMessage"/>.
		/// </summary>
		/// <param name="url">The URL to send to.</param>
		/// <param name="json">The json to include in the request.</param>
		private async Task<HttpResponseMessage> PostHttpResponseWithToken(string url, string json)
		{
			HttpClient? client = null;
			HttpResponseMessage response = null;
			HttpRequestMessage? requestMessage = null;
			Exception ex1 = null;
			//Found that Tls 1.1 or 1.0 is no longer supported by MS Graph. Setting to Tls 1.2.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			// This must run before the request is built, because the Authorization header reads
			// authResult.AccessToken.
			await this.ValidateAccessToken();
			client = new HttpClient();
			try
			{
				response = await client.SendAsync((requestMessage = new HttpRequestMessage(new HttpMethod("POST"), url)
				{
					Headers = {
						Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", this.authResult.AccessToken)
					},
					Content = new StringContent(json, Encoding.UTF8, "application/json")
				}));
			}
			catch (Exception ex)
			{
				// Exceptions from the send are logged and turned into a null response, so callers
				// must check for null.
				ex1 = ex;
				Logging.WriteLine(ex.Message, null, true, true, false, null);
				response = null;
			}
			return response;
		}
		#endregion
	}
}
