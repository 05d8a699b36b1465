/*
 * Downloads record attachments to disk and reads a contact's follow-up activities from the Act web
 * API, each call using its own HttpClient and a URL built from BaseUrl, BaseEndPoint and an
 * endpoint string. The download calls AuthoriseAsync first and repeats the request once after a
 * 401. The follow-up read sends the current BearerToken and the ActDatabaseName header without
 * calling AuthoriseAsync. It then gathers pages until one comes back short.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxviVex.WebApi;

namespace IxviVex
{
	public partial class ActWebApi
	{

	/// <summary>
	/// Downloads a record's attachment and writes it to fileName, overwriting any file there.
	/// Returns fileName, or null when the request fails, including a 401 that persists after one retry.
	/// </summary>
	public async Task<string> GetAttachmentAsync(string parentRecordType, string recordId, string fileName)
	{

		await AuthoriseAsync();

		// The client is disposed when the using block ends, so both the first request and the
		// retry must happen inside it.
		using (var client = new HttpClient())
		{
			string requestUrl = BaseUrl + BaseEndPoint + AttachmentEndPoint + parentRecordType + "/" + recordId;
			client.DefaultRequestHeaders.Accept.Clear();
			// The attachment media type replaces JSON, so the body is read as raw bytes, not
			// deserialised.
			client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/vnd.act.attachment"));
			client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);

			var response = await client.GetAsync(requestUrl);

			var success = response.IsSuccessStatusCode;
			if (!success)
			{
				if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
				{
					// A 401 leads to a fresh sign-in and one new attempt; a second 401 is
					// treated as a failure.
					await AuthoriseAsync(true);

					// The header is set again so the retry carries the token that
					// AuthoriseAsync(true) has just stored in BearerToken.
					client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
					response = await client.GetAsync(requestUrl);
					success = response.IsSuccessStatusCode;
				}
			}

			byte[] data = null;

			if (success)
			{
				data = await response.Content.ReadAsByteArrayAsync();
			}

			// data stays null only when both attempts failed; a successful empty body still
			// produces an empty file.
			if (data != null)
			{
				System.IO.File.WriteAllBytes(fileName, data);

				return fileName;
			}
			else
			{
				return null;
			}
		}

	}

	public async Task<List<WebApi.Activity>> GetContactFollowupsAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage)
		{
			// A null or empty contactId throws before any request is sent.
			if (string.IsNullOrEmpty(contactId)) throw new Exception(string.Format("ContactId required.", contactId));

			List<WebApi.Activity> results = null;
			List<WebApi.Activity> pageResults = null;
			string errorMsg = null;
			string nextUrl = null;

			using (var client = new HttpClient())
			{
				client.DefaultRequestHeaders.Accept.Clear();
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
				client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
				// The first request always asks for page 1, whatever requestPage holds.
				var response = client.GetAsync(BaseUrl + BaseEndPoint + ContactEndPoint + contactId + FollowupEndPoint + "?page=1&pageSize=" + pageSize + GetODataUrlString(filter, orderBy, select)).Result;

				if (response.IsSuccessStatusCode)
				{
					var responseBody = await response.Content.ReadAsStringAsync();
					pageResults = JSONConvert.DeserialzeObject<List<WebApi.Activity>>(responseBody, out errorMsg);
					if (pageResults != null)
					{
						results = new List<WebApi.Activity>();
						results.AddRange(pageResults);

						// Only a full page suggests there are more: with pageSize 50, a first page
						// of 50 leads to page 2, and if that page returns 20 the loop stops with
						// 70 activities.
						if (pageResults.Count == pageSize)
						{
							bool requestNext = true;
							// Any positive requestPage keeps only the first page. Zero or a
							// negative value fetches every page.
							if (requestPage > 0) requestNext = false;

							int currentPage = 1;

							while (requestNext)
							{
								currentPage += 1;

								nextUrl = BaseUrl + BaseEndPoint + ContactEndPoint + contactId + FollowupEndPoint + "?page=" + currentPage + "&pageSize=" + pageSize + GetODataUrlString(filter, orderBy, select);

								response = client.GetAsync(nextUrl).Result;

								if (response.IsSuccessStatusCode)
								{
									responseBody = await response.Content.ReadAsStringAsync();

									pageResults = JSONConvert.DeserialzeObject<List<WebApi.Activity>>(responseBody, out errorMsg);
									if (pageResults != null)
									{
										results.AddRange(pageResults);

										if (pageResults.Count < pageSize)
										{
											requestNext = false;
										}
									}
									else
									{
										requestNext = false;
										// A failure on a later page throws, and the pages gathered
										// so far are lost.
										throw new Exception(string.Format("API response empty, ContactId={0}", contactId));
									}
								}
								else
								{
									throw new Exception(string.Format("Error when requesting followup data. API HTTP status: {0}", response.StatusCode));
								}
							}
						}
					}
					else
					{
						throw new Exception(string.Format("API response empty, ContactId={0}", contactId));
					}
				}
				else
				{
					throw new Exception(string.Format("Error when requesting followup data. API HTTP status: {0}", response.StatusCode));
				}
			}
			// results is never null here, because every failure path throws instead of returning.
			return results;
		}
	}
}
