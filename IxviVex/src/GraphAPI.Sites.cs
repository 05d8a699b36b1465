using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class GraphAPI
    {
        private async Task<Microsoft.Graph.Site> GetSiteWithName()
        {
            Logging.Write("GetSiteWithName()");

            Site site = null;

            // The ":/" suffix makes this a single-site path request rather than the sites
            // collection, so the response is deserialised as one Site.
            string getSiteURL = GetEndPointURL(graphAPIEndpoint_Sites) + ":/";

            do
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                // The do-loop runs exactly once: getSiteURL is cleared after the first request, so
                // the while condition is always false.
                HttpResponseMessage httpResponseMessage = await GetHttpResponseWithToken(getSiteURL);

                if (httpResponseMessage == null)
                    break;

                string responseHandled = await httpResponseMessage.Content.ReadAsStringAsync();

                site = await responseHandler.HandleResponse<Site>(httpResponseMessage);

                getSiteURL = null;
            }
            while (!string.IsNullOrEmpty(getSiteURL));

            if (site != null)
            {
                Logging.WriteLine("GetSiteWithName() found site " + site.Id);
            }
            else
            {
                Logging.WriteLine("GetSiteWithName() found no site");
            }

            return site;
        }

        private async Task<List<Site>> GetAllSites()
        {
            Logging.Write("GetAllSites()");

            List<Site> sites = new List<Site>();

            string getSitesURL = GetEndPointURL(graphAPIEndpoint_Sites);

            // Follows NextLink page by page; a page with an empty or null Value adds nothing but
            // paging still continues until NextLink is empty.
            while (true)
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                HttpResponseMessage httpResponseMessage = await GetHttpResponseWithToken(getSitesURL);

                if (httpResponseMessage == null)
                    return sites;

                string responseHandled = await httpResponseMessage.Content.ReadAsStringAsync();

                SiteSitesCollectionResponse siteSitesCollectionResponse = await responseHandler.HandleResponse<SiteSitesCollectionResponse>(httpResponseMessage);

                if (siteSitesCollectionResponse?.Value != null && siteSitesCollectionResponse.Value.Count > 0)
                {
                    sites.AddRange(siteSitesCollectionResponse.Value);
                }

                // Throws NullReferenceException if the page failed to deserialise, because the
                // null check above only guards AddRange.
                getSitesURL = siteSitesCollectionResponse.NextLink;

                if (string.IsNullOrEmpty(getSitesURL))
                {
                    Logging.WriteLine($"GetAllSites() is returning '{sites.Count}' site{(sites.Count == 1 ? "" : "s")}");
                    return sites;
                }
            }
        }

        private async Task<MailFolder> GetMailFolder(string folderName)
        {
            MailFolder mailFolder = null;

            // Any failure, including a missing folder or a request error, is logged and swallowed,
            // so callers receive null instead of an exception.
            try
            {
                // folderName is appended to the path unencoded, so it must already be a valid path
                // segment.
                string getMailFolderURL = GetEndPointURL(graphAPIEndpoint_MailFolders) + $"/{folderName}";

                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                HttpResponseMessage httpResponseMessage = await GetHttpResponseWithToken(getMailFolderURL);

                mailFolder = await responseHandler.HandleResponse<MailFolder>(httpResponseMessage);
            }
            catch (Exception ex)
            {
                Logging.Write($"Exception in GetMailFolder([{folderName}]) [{ex.Message}]");
            }

            return mailFolder;
        }
    }
}
