/*
 * Reads groups, a single history and a history type from the Act web API. Each method first awaits
 * AuthoriseAsync(false) so that BearerToken is available, then creates its own HttpClient and sets
 * the Accept, database-name and Bearer headers. It sends a GET to BaseUrl + BaseEndPoint + an
 * endpoint, deserialises the JSON on a success status, and otherwise throws with the status and
 * raw body. The finally block disposes the client on both return and throw.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using IxviVex.WebApi;
using Newtonsoft.Json;

namespace IxviVex
{
	public partial class ActWebApi
	{
		#region Methods
		/// <summary>
		/// Pages through groups 50 at a time using $skip/$top until a page comes back empty. Filter
		/// is inserted into the URL as given, as an OData $filter. For example, 120 groups need
		/// four requests: skip 0, 50 and 100 return 50, 50 and 20 groups, and skip 150 returns
		/// none, which ends the loop.
		/// </summary>
		public async Task<List<Group>> GetGroupsAsync(string Filter = "")
		{
			await AuthoriseAsync(false);
			HttpClient client = new HttpClient();
			List<Group> result = new List<Group>();
			try
			{
                int skip = 0;
                int take = 50;
                List<Group> moreGroups = new List<Group>();
                List<Group> listGroups = null;
                do
                {
                    // The URL is rebuilt from scratch on each page because skip changes between
                    // iterations.
                    string url = $"{BaseUrl}{BaseEndPoint}{GroupEndPoint}";
                    string query = $"$count=true&$skip={skip}&$top={take}";
                    if (!string.IsNullOrWhiteSpace(Filter))
                        url = $"{url}?$filter={Filter}&{query}";
                    else
                        url = $"{url}?{query}";
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(ACT_MIME_TYPE));
                    // The database header is replaced on every page so the shared client sends
                    // the database name only once.
                    client.DefaultRequestHeaders.Remove(ACT_DATABASE_NAME_HEADER);
                    client.DefaultRequestHeaders.Add(ACT_DATABASE_NAME_HEADER, ActDatabaseName);
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
                    HttpResponseMessage response = client.GetAsync(url).Result;
                    string responseRaw = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        // A body of JSON null leaves listGroups null, which also ends the loop
                        // after this page.
                        listGroups = JsonConvert.DeserializeObject<List<Group>>(responseRaw);
                        if (listGroups != null && listGroups.Count > 0)
                            moreGroups.AddRange(listGroups);
                        // Skip advances by the full page size even after a short page, so only an
                        // empty page stops paging.
                        skip += take;
                    }
                    else
                    {
                        // A failed page discards every group already collected. The caller gets
                        // the exception, never a partial list.
                        throw new Exception(String.Format("Unexpected HTTP status {0} occurred: {1}", response.StatusCode, responseRaw));
                    }
                    // dispose
                    url = null;
                    query = null;
                    response = null;
                    responseRaw = null;
                } while (listGroups != null && listGroups.Count > 0);
                // Result is replaced only after every page has loaded successfully. Otherwise it
                // stays the empty list created above.
                result = moreGroups;
            }
			catch (HttpRequestException httpRequestExcption)
			{
				throw httpRequestExcption;
				// you have connection issues at DNS level or there is no internet
			}
			catch (Exception exception)
			{
				throw exception;   // something really went wrong !
			}
			finally
			{
				client.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Rejects Guid.Empty before any request is sent. Any other id is appended directly after
		/// HistoryEndPoint to form the resource path.
		/// </summary>
		public async Task<History> GetHistoryAsync(Guid historyId)
		{
			await AuthoriseAsync(false);
			HttpClient client = new HttpClient();
			try
			{
				if (historyId != Guid.Empty)
				{
					string url = string.Format("{0}{1}{2}{3}", BaseUrl, BaseEndPoint, HistoryEndPoint, historyId);
					client.DefaultRequestHeaders.Accept.Clear();
					client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(ACT_MIME_TYPE));
					// Adding the header without removing it first is enough here, because this
					// client is new for every call.
					client.DefaultRequestHeaders.Add(ACT_DATABASE_NAME_HEADER, ActDatabaseName);
					client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
					HttpResponseMessage response = client.GetAsync(url).Result;
					string responseRaw = await response.Content.ReadAsStringAsync();
					if (response.IsSuccessStatusCode)
						return JsonConvert.DeserializeObject<History>(responseRaw);
					else
						throw new Exception(String.Format("Unexpected HTTP status {0} occurred: {1}", response.StatusCode, responseRaw));
				}
				else
					throw new Exception(string.Format("Invalid history id: {0}", historyId));
			}
			catch (Exception exR)
			{
				throw exR;
			}
			finally
			{
				client.Dispose();
			}
		}

		/// <summary>
		/// Looks up a history type by exact name and returns the first match, or null when the
		/// filter matches nothing.
		/// </summary>
		public async Task<HistoryType> GetHistoryTypeAsync(string historyTypeName)
		{
			await AuthoriseAsync(false);
			HttpClient client = new HttpClient();
			try
			{
				// Single quotes are doubled to escape them inside the OData string literal. For
				// example, Client's Call becomes 'Client''s Call'. A null name gives an empty
				// literal, ''.
				string url = $"{BaseUrl}{BaseEndPoint}{HistoryTypeEndPoint}?$filter=hisTypeName eq '{historyTypeName?.Replace("'", "''")}'";
				client.DefaultRequestHeaders.Accept.Clear();
				client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(ACT_MIME_TYPE));
				client.DefaultRequestHeaders.Add(ACT_DATABASE_NAME_HEADER, ActDatabaseName);
				client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
				HttpResponseMessage response = await client.GetAsync(url);
				string responseRaw = await response.Content.ReadAsStringAsync();
				if (response.IsSuccessStatusCode)
				{
					List<HistoryType> coll = JsonConvert.DeserializeObject<List<HistoryType>>(responseRaw);

					// Only the first element is used when several history types share the name.
					return coll.Count > 0 ? coll[0] : null;
				}
				else
					throw new Exception(String.Format("Unexpected HTTP status {0} occurred: {1}", response.StatusCode, responseRaw));
			}
			catch (HttpRequestException httpRequestExcption)
			{
				throw httpRequestExcption;
				// you have connection issues at DNS level or there is no internet
			}
			catch (Exception exception)
			{
				throw exception;   // something really went wrong !
			}
			finally
			{
				client.Dispose();
			}
		}

		#endregion
	}
}
