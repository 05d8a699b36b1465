using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// RestAPI, DownloadFile and the ContactSync class against the stand-in servers, on ports of their own.
    /// </summary>
    public class HelperHttpTests
    {
        /// <summary>
        /// Ports apart from the configured Graph port, so these hosts don't clash with
        /// GraphTestServer.
        /// </summary>
        const int GraphPort = 18111, WebApiPort = 18112, RelayPort = 18113;
        /// <summary>
        /// These addresses repeat the ports above, as does the relay address below; change them
        /// together.
        /// </summary>
        const string Graph = "http://127.0.0.1:18111/v1.0", WebApi = "http://127.0.0.1:18112/";

        /// <summary>
        /// The Graph stand-in over a mailbox for Ann and a drive holding a text file and a 3x2 image; a token for Ann from the sign-in stand-in.
        /// </summary>
        static GraphServer.GraphHost StartGraph(out string token)
        {
            // A 3x2 PNG built in memory; the image tests compare against this size.
            var png = new MemoryStream();
            using (var bitmap = new Bitmap(3, 2)) bitmap.Save(png, ImageFormat.Png);
            var file = Path.Combine(Path.GetTempPath(), "graph-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JObject.FromObject(new
            {
                users = new[] { new { id = "u1", userPrincipalName = "ann@contoso.example", mailbox = new { } } },
                sites = new[] { new { id = "s1", drives = new[] { new { id = "d1", items = new[] {
                    new { id = "i1", name = "report.txt", contentBytes = Convert.ToBase64String(new byte[] { 104, 105 }) },
                    new { id = "i2", name = "logo.png", contentBytes = Convert.ToBase64String(png.ToArray()) } } } } } },
            }).ToString());
            var server = new GraphServer.GraphHost(GraphPort, file);
            server.Start();
            // Must run before GetAccountsAsync, which reads this file; Ann is the only account, so
            // First is hers.
            GraphTestServer.SignedIn("ann@contoso.example");
            var app = PublicClientApplicationBuilder.Create("tests").Build();
            token = app.AcquireTokenSilent(new[] { "Files.Read" }, app.GetAccountsAsync().Result.First()).ExecuteAsync().Result.AccessToken;
            return server;
        }

        [Fact]
        public async Task RestApiVerbsWithBearerTokensAndRawHeaders()
        {
            using (StartGraph(out string token))
            {
                var contacts = Graph + "/me/contacts";
                var created = JObject.Parse(await (await RestAPI.PostHttpResponseWithBearerToken(contacts, token, "{\"givenName\":\"Ann\"}")).Content.ReadAsStringAsync());
                // Only the first contact is patched, deleted and read again.
                var contact = contacts + "/" + created["id"];
                Assert.Equal(HttpStatusCode.OK, (await RestAPI.PatchHttpResponseWithBearerToken(contact, token, "{\"surname\":\"Archer\"}")).StatusCode);
                var read = await RestAPI.GetHttpResponseWithBearerToken(contact + "?$select=surname", token, "Prefer", "outlook.timezone=\"UTC\"");
                Assert.Equal("Archer", (string)JObject.Parse(await read.Content.ReadAsStringAsync())["surname"]);

                var raw = await RestAPI.PostHttpResponse(contacts, new Dictionary<string, string> { ["Authorization"] = "Bearer " + token }, "{\"givenName\":\"Bob\"}");
                Assert.Equal(HttpStatusCode.Created, raw.StatusCode);
                // Deleting returns 204, then the same address gives 404.
                Assert.Equal(HttpStatusCode.NoContent, (await RestAPI.DeleteHttpResponse(contact, new AuthenticationHeaderValue("Bearer", token), null)).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await RestAPI.GetHttpResponseWithBearerToken(contact, token)).StatusCode);
                // With no token the Graph host answers 401.
                Assert.Equal(HttpStatusCode.Unauthorized, (await RestAPI.GetHttpResponse(contacts)).StatusCode);
            }
        }

        [Fact]
        public async Task RestApiBasicCredentialsAndPut()
        {
            var db = ActSdkTests.CopySample();
            var outbox = Path.Combine(Path.GetDirectoryName(db), "outbox");
            using (var server = new ActWebApiServer.WebApiServer(WebApiPort, Path.GetDirectoryName(db)))
            using (var relay = new MailRelay.RelayServer(RelayPort, outbox))
            {
                server.Start();
                relay.Start();
                var logOn = WebApi + "crm/api/AuthorizeUser";
                // The body returned by AuthorizeUser is used below as the bearer token.
                var token = await (await RestAPI.GetHttpResponseWithBasicAuth(logOn, "Chris", "Chris#2024")).Content.ReadAsStringAsync();
                // This overload takes user and password already joined as user:password.
                Assert.Equal(HttpStatusCode.OK, (await RestAPI.GetHttpResponseWithBasicAuth(logOn, Base64.Encode("Sam:Sam#2024"))).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await RestAPI.GetHttpResponseWithBasicAuth(logOn, "Chris", "wrong")).StatusCode);

                var lists = JArray.Parse(await (await RestAPI.GetHttpResponseWithBearerToken(WebApi + "crm/api/dropdowns", token)).Content.ReadAsStringAsync());
                var put = await RestAPI.PutHttpResponseContent(WebApi + "crm/api/dropdowns/" + lists[0]["id"], new AuthenticationHeaderValue("Bearer", token), "{\"items\":[\"TAS\"]}");
                Assert.Contains("TAS", JObject.Parse(put)["items"].Values<string>());

                var mail = await RestAPI.PostHttpResponseWithBasicAuth("http://127.0.0.1:18113/api/sendemail", "relay", "pw", "{\"To\":\"support@example.com\",\"Subject\":\"Log\"}");
                Assert.Equal(HttpStatusCode.OK, mail.StatusCode);
                // The relay writes each mail as one file in the outbox, and Single needs exactly
                // one there.
                Assert.Equal("Log", (string)JObject.Parse(File.ReadAllText(Directory.GetFiles(outbox).Single()))["Subject"]);
            }
        }

        [Fact]
        public async Task DownloadFileSavesUnderTheServersNameAndReadsImages()
        {
            using (StartGraph(out string token))
            {
                // Items carry their download address in @microsoft.graph.downloadUrl.
                async Task<string> DownloadUrl(string item) => (string)JObject.Parse(await (await RestAPI.GetHttpResponseWithBearerToken(Graph + "/drives/d1/items/" + item, token)).Content.ReadAsStringAsync())["@microsoft.graph.downloadUrl"];

                var folder = Path.Combine(Path.GetTempPath(), "ixvivex-download-" + Guid.NewGuid().ToString("N"));
                // The folder does not exist yet; the file is saved under the name the server
                // gives.
                var saved = DownloadFile.Download(await DownloadUrl("i1"), folder);
                Assert.Equal("hi", File.ReadAllText(Path.Combine(folder, "report.txt")));
                Assert.EndsWith("report.txt", saved);

                using (var download = new DownloadFile())
                using (var image = download.GetImage(await DownloadUrl("i2")))
                using (var bitmap = download.GetBitmap(await DownloadUrl("i2")))
                {
                    Assert.Equal(new Size(3, 2), image.Size);
                    Assert.Equal(new Size(3, 2), bitmap.Size);
                }
            }
        }

        [Fact]
        public void ContactSyncOpensTheCrmItsSettingsNameAndLogsOffOnDispose()
        {
            var db = ActSdkTests.CopySample();
            // Sam's own session lets the test see who is logged in.
            var sam = new Act.Framework.ActFramework();
            sam.LogOn("Sam", "Sam#2024", "localhost", db);
            var sync = new ContactSync(new ContactSyncSettings { actDatabase = db, actHost = "localhost", actUsername = "Chris", actPassword = "Chris#2024" });
            Assert.Contains("Chris", new Act.Framework.ActDatabase(sam).LoggedInUserNames);
            // Dispose logs Chris off, so the database can be locked at once.
            sync.Dispose();
            Assert.True(new Act.Framework.ActDatabase(sam).CanLockImmediately);
            var refused = Assert.Throws<Exception>(() => new ContactSync(new ContactSyncSettings { actDatabase = db, actHost = "localhost", actUsername = "Chris", actPassword = "wrong" }));
            // A refused log-on throws with a message naming the user and host.
            Assert.StartsWith("Error connecting to Chris on localhost", refused.Message);

            // With a Web API address the class signs in there instead; nothing else shows the session.
            using (var server = new ActWebApiServer.WebApiServer(WebApiPort, Path.GetDirectoryName(db)))
            {
                server.Start();
                using (var web = new ContactSync(new ContactSyncSettings { actWebApiUrl = WebApi, actDatabase = "crm", actUsername = "Chris", actPassword = "Chris#2024" }))
                    Assert.NotNull(((ActWebApi)Reflection.getProperty(web, "api")).BearerToken);
            }
            // Sam is logged off only at the end, after both ContactSync checks.
            sam.LogOff();
        }
    }
}
