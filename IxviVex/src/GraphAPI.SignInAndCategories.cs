/*
 * Signs a user in through MSAL and makes sure a named Outlook master category exists through
 * Microsoft Graph. Authenticate fills the shared authResult field, trying the token cache first
 * and a login window only when asked. CreateCategory lists the existing categories, returns true
 * if the name is already there, and otherwise posts a new one. Both methods write progress to
 * Logging and report the outcome as a bool.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Exchange.WebServices.Data;
using System.Net.Http;

namespace IxviVex
{
	public partial class GraphAPI
	{
		public async Task<bool> Authenticate(string userAccount, string currentToken = null, bool prompt = false, bool sendScope = true)
		{
			try
			{
				Logging.Write("Getting access token for " + userAccount + "...");
				GraphApp.ClientId = "YOUR_CLIENT_ID";
				var publicClientApp = PublicClientApplicationBuilder.Create(GraphApp.ClientId).Build();
				var accounts = await publicClientApp.GetAccountsAsync();
				// The usernames are compared case-insensitively; if none matches, account stays
				// null and the silent call below fails.
				var account = accounts.FirstOrDefault(a => a.Username.ToLower() == userAccount.ToLower());
				try
				{
					// When sendScope is false, null is passed in place of the scopes field.
					authResult = await publicClientApp.AcquireTokenSilent(sendScope ? scopes : null, account).ExecuteAsync();
					Logging.WriteLine("Success!");
				}
				catch (MsalUiRequiredException ex)
				{
					// A login window opens only when prompt is set; otherwise false is returned so
					// the caller can log the user out.
					if (prompt)
					{
						authResult = await publicClientApp.AcquireTokenInteractive(sendScope ? scopes : null).WithLoginHint(userAccount).ExecuteAsync();
						Logging.WriteLine("Success!");
						return true;
					}
					Logging.WriteLine("Token: Error getting access token, logging user out..." + nl + Logging.InnerExceptionMessage(ex));
					return false;
				}
				catch (Exception ex)
				{
					Logging.WriteLine("Token: Error (2)..." + nl + Logging.InnerExceptionMessage(ex));
					return false;
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine("Token: Error authenticating..." + nl + Logging.InnerExceptionMessage(ex));
				// A failure outside the inner try, such as reading the cached accounts, falls back
				// to a result built from currentToken with a new correlation id and still returns
				// true.
				authResult = new AuthenticationResult(currentToken, true, null, DateTimeOffset.Now, DateTimeOffset.Now, null, null, null, scopes, Guid.NewGuid());
				return true;
			}
			return true;
		}

		public async Task<bool> CreateCategory(string displayName, string colourPreset = "preset18")
		{
			Logging.Write("Checking for existing category " + displayName + "...");
			var response = await GetHttpResponseWithToken(GetEndPointURL(graphAPIEndpoint_Categories));
			if (response != null)
			{
				var handler = new ResponseHandler(new Serializer());
				var result = await handler.HandleResponse<OutlookUserMasterCategoriesCollectionResponse>(response);
				// A mailbox with zero categories lands in the else branch and returns false
				// without creating anything.
				if (result != null && result.Value != null && result.Value.Count > 0)
				{
					Logging.Write(String.Format(Environment.NewLine + "We found {0} existing categories", result.Value.Count));
					// The match is exact and case-sensitive, so "Work" and "work" count as
					// different categories.
					var existingCategory = result.Value.FirstOrDefault(c => c.DisplayName == displayName);
					if (existingCategory == null)
					{
						Logging.WriteLine("We did not find this category.", false, true);
						Logging.WriteLine("Creating new category " + displayName + "...", null, true);
						try
						{
							// For displayName "Work" and the default preset, the body is
							// {"displayName":"Work","color": "preset18"}.
							var response2 = await PostHttpResponseWithToken(GetEndPointURL(graphAPIEndpoint_Categories), "{\"displayName\":\"" + displayName + "\"," + "\"color\": \"" + colourPreset + "\"}");
							var newCategoryString = await response2.Content.ReadAsStringAsync();
							var newCategory = await handler.HandleResponse<OutlookCategory>(response2);
							// A parsed category without an Id is treated as a failed creation.
							if (newCategory == null || string.IsNullOrWhiteSpace(newCategory.Id))
							{
								Logging.WriteLine("Failed to parse category creation request.", false, true);
								return false;
							}
							Logging.WriteLine("Category created.", false, true);
							return true;
						}
						catch (Exception ex)
						{
							Logging.WriteLine("Failed to create category.", false, true);
							Logging.WriteLine(Logging.InnerExceptionMessage(ex), null, true);
							return false;
						}
					}
					else
					{
						Logging.WriteLine("Success!", false, true);
						return true;
					}
				}
				else
				{
					// The response's extra fields are joined as "key: value, " pairs so the log
					// shows what came back instead of categories.
					var x = new StringBuilder();
					if (result != null && result.AdditionalData != null)
					{
						foreach (var pair in result.AdditionalData)
						{
							x.Append($"{pair.Key}: {pair.Value}, ");
						}
					}
					Logging.WriteLine($"No valid categories found. Response was: {x}", false, true);
					return false;
				}
			}
			else
			{
				Logging.WriteLine("Null response received.", false, true);
				return false;
			}
		}
	}
}
