/*
 * Resolves a drop-down list for a record field through a chain of lookups. The public overload
 * taking a record type and display name finds the field, and the Field overload reads the field's
 * picklist id. The private string overload then sends an authenticated GET for that picklist and
 * deserializes the JSON body into a DropDown. A null at any stage passes through as a null result.
 * Each request builds its own HttpClient from the instance's database name, bearer token and base
 * URL settings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxviVex.WebApi;

namespace IxviVex
{
	#region ActWebApi

	public partial class ActWebApi
	{
		#region GetFieldAsync

		#endregion

		#region GetDropDownAsync

		/// <summary>
		/// The two awaits run in order, so the picklist request starts only after the field lookup
		/// finishes; a null field gives a null drop-down.
		/// </summary>
		public async Task<DropDown> GetDropDownAsync(string recordType, string displayName)
		{
			DropDown value = null;

			Field field = await this.GetFieldAsync(recordType, displayName);

			value = await this.GetDropDownAsync(field);

			return value;
		}

		#endregion

		#region GetDropDownAsync

		/// <summary>
		/// Returns null without sending any request when the field, its picklist, or the picklist
		/// id is null, empty or whitespace.
		/// </summary>
		public async Task<DropDown> GetDropDownAsync(Field field)
		{
			DropDown value = null;

			if(field != null)
			{
				if (field.picklist != null)
				{
					if (string.IsNullOrWhiteSpace(field.picklist.id) == false)
					{
						value = await this.GetDropDownAsync(field.picklist.id);
					}
				}
			}

			return value;
		}

		#endregion

		#region PRIVATE ASYNC METHODS

		#region GetDropDownAsync

		private async Task<DropDown> GetDropDownAsync(string pickListId)
		{
			string url;

			DropDown value = null;

			using (HttpClient httpClient = new HttpClient())
			{
				httpClient.DefaultRequestHeaders.Add(Constants.ActDatabaseNameKey, this.ActDatabaseName);
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(Constants.AuthenticationScheme, this.BearerToken);

				// The id is appended directly after the picklist path constant, and no separator
				// is added here.
				url = this.BaseUrl + this.BaseEndPoint + this.DropDownEndPoint + Constants.PicklistPath + pickListId;

				// Accept is cleared first, so JSON is the only media type the request asks for.
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ApplicationJsonMimeType));

				// A non-success status leaves the result null rather than deserializing the error
				// body.
				HttpResponseMessage response = await httpClient.GetAsync(url);

				if (response.IsSuccessStatusCode)
				{
					string jsonString = await response.Content.ReadAsStringAsync();

					value = JsonConvert.DeserializeObject<DropDown>(jsonString);
				}
			}

			return value;
		}

		#endregion

		#region GetFieldsAsync

		/// <summary>
		/// Unlike the picklist request, this one disposes its response through the using block
		/// below.
		/// </summary>
		private async Task<Field[]> GetFieldsAsync()
		{
			Field[] value;

			using (HttpClient httpClient = new HttpClient())
			{
				httpClient.DefaultRequestHeaders.Add(Constants.ActDatabaseNameKey, this.ActDatabaseName);
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(Constants.AuthenticationScheme, this.BearerToken);

				string url = this.BaseUrl + this.BaseEndPoint + this.FieldEndPoint;

				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.ApplicationJsonMimeType));

				// A non-success response still reaches deserialization.
				using (HttpResponseMessage response = await httpClient.GetAsync(url))
				{
					string jsonString = await response.Content.ReadAsStringAsync();

					value = JsonConvert.DeserializeObject<Field[]>(jsonString);
				}
			}

			return value;
		}

		#endregion

		#endregion

	}

	#endregion
}
