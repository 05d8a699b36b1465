using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System.Net.Http.Headers;

namespace IxviVex
{
    public partial class GraphAPI
    {
	    private async Task<string> getRequestStringAsync(string url)
	    {
		    string ret;
		    HttpClient client = new HttpClient();
		    try
		    {
			    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
			    request.Headers.Authorization = new AuthenticationHeaderValue(GraphApp.RequestHeaderType, authResult.AccessToken);
			    HttpResponseMessage response = await client.SendAsync(request);
			    ret = await response.Content.ReadAsStringAsync();
		    }
		    catch (Exception ex)
		    {
			    ret = ex.ToString();
		    }
		    return ret;
	    }

	    private async Task<HttpResponseMessage> getRequestAsync(string url, bool preferPlainTextBody, bool preferImmutableId)
	    {
		    // This sets the process-wide protocol for every later connection; .NET Framework 4.7.2
		    // may otherwise not offer TLS 1.2.
		    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		    await ValidateAccessToken();

		    HttpResponseMessage ret = null;		
		    HttpClient client = new HttpClient();			
		    try		
		    {			
			    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);			
			    request.Headers.Authorization = new AuthenticationHeaderValue(RequestHeaderType, authResult.AccessToken);			
			    // Only one Prefer header is sent, and an immutable id takes precedence, so with
			    // both flags set the body stays in its default content type.
			    if (preferImmutableId)			
			    {				
				    request.Headers.Add("Prefer", "IdType=\"ImmutableId\"");			
			    }			
			    else if (preferPlainTextBody)			
			    {				
				    request.Headers.Add("Prefer", "outlook.body-content-type=\"" + GraphApp.RequestTextBodyType + "\"");			
			    }			
			    ret = await client.SendAsync(request);			
		    }		
		    catch (Exception)		
		    {			
			    ret = null;		
		    }		
		    return ret;	
	    }

	    public async Task<IAccount> GetCachedAccount(string userAccount)
	    {

		    IPublicClientApplication PublicClientApp;
		    IEnumerable<IAccount> accounts;

		    GraphApp.ClientId = "00000000-0000-0000-0000-000000000000";
		    PublicClientApp = GraphApp.PublicClientApp;
		    accounts = await PublicClientApp.GetAccountsAsync();
		    // Matching on user name is exact and case-sensitive; with no cached match the result
		    // is null.
		    IAccount firstAccount = accounts.FirstOrDefault(x => (x.Username == userAccount));

		    return firstAccount;
	    }

	    public async Task<List<MailFolder>> GetMailFoldersAsync(string parentFolderId)
	    {
		    GraphApp.ClientId = "00000000-0000-0000-0000-000000000000";

		    if (parentFolderId == "" || parentFolderId == null)
			    parentFolderId = "Inbox";

		    List<MailFolder> mails = new List<MailFolder>();

		    ResponseHandler handler = new ResponseHandler(new Serializer());
		    // Graph takes a well-known folder name such as "Inbox" in place of an id, so an empty
		    // or null parent falls back to the inbox's direct children.
		    var url = graphServiceClient.Me.MailFolders[parentFolderId].RequestUrl + "/childFolders";
		    var response = await graphServiceClient.HttpProvider.SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
		    var folders = await handler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);

		    while (true)
		    {
			    if (folders == null || folders.Value == null)
				    break;

			    foreach (var MailFolder in folders.Value)
			    {
				    mails.Add(MailFolder);
				    // Only a child page that came back inline with the folder is added, one level
				    // deep; no request is made for deeper subfolders.
				    if (MailFolder.ChildFolders != null && MailFolder.ChildFolders.CurrentPage != null)
				    {
					    foreach (var MailFolder3 in MailFolder.ChildFolders)
					    {
						    mails.Add(MailFolder3);

					    }
				    }
			    }

			    object nextLink;
			    // Graph puts the next page's absolute URL in "@odata.nextLink"; when it is missing
			    // or null this was the last page and the loop ends.
			    if (folders.AdditionalData == null || !folders.AdditionalData.TryGetValue("@odata.nextLink", out nextLink) || nextLink == null)
				    break;

			    response = await graphServiceClient.HttpProvider.SendAsync(new HttpRequestMessage(HttpMethod.Get, nextLink.ToString()));
			    folders = await handler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);
		    }

		return mails;
	    }

    }
}
