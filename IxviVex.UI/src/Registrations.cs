/*
 * Sends serial-number registration and trial requests to a remote service by HTTP POST, with the
 * base URL taken from app settings. Each request method fills a Registration model, serializes it
 * to JSON without null fields, and posts it through the inherited PostHttpResponse with no auth
 * header. A success status yields the deserialized reply, any other status yields null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using IxviVex.Models;

using Newtonsoft.Json;

namespace IxviVex
{
	class Registrations : RestAPI
	{
		/// <summary>
		/// Endpoint names are appended directly, so a configured URL needs its trailing slash.
		/// </summary>
		static string baseUrl = System.Configuration.ConfigurationManager.AppSettings["RegistrationBaseUrl"] ?? "https://registration.example/";

		public async static Task<Registration> RegisterSerialNumber(string emailAddress, string serialNumber, string productId = "0AD0C366-568C-4008-AAE9-124BDBC65D03")
		{
			var postUri = string.Format("{0}registerSerialNumber", Registrations.baseUrl);

			var registration = new Registration
			{
				emailAddress = emailAddress,
				serialNumber = serialNumber,
				productId = productId
			};

			string json = JsonConvert.SerializeObject(registration, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

			var httpResponse = await PostHttpResponse(postUri, (AuthenticationHeaderValue)null, json);

			if (httpResponse.IsSuccessStatusCode == true)
			{
				var responseText = await httpResponse.Content.ReadAsStringAsync();

				return (JsonConvert.DeserializeObject<Registration>(responseText));
			}

			// A failed status comes back as null rather than an exception, so callers must check
			// for null.
			return (null);
		}

		public async static Task<Registration> StartTrial(string emailAddress, string productId = "0AD0C366-568C-4008-AAE9-124BDBC65D03")
		{
			var postUri = string.Format("{0}trialRegistration", Registrations.baseUrl);

			var registration = new Registration
			{
				emailAddress = emailAddress,
				productId = productId
			};

			// SerialNumber stays unset here, and with nulls ignored it is omitted from the body.
			string json = JsonConvert.SerializeObject(registration, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

			var httpResponse = await PostHttpResponse(postUri, (AuthenticationHeaderValue)null, json);

			if (httpResponse.IsSuccessStatusCode == true)
			{
				var responseText = await httpResponse.Content.ReadAsStringAsync();

				return (JsonConvert.DeserializeObject<Registration>(responseText));
			}

			return (null);
		}

		public static void ValidateRegistration(string encryptedToken)
		{
			return;
		}
	}
}
