/*
 * Fetches a URL over HTTP and either writes the response body into a folder or decodes it into an
 * Image or Bitmap. The first method to run on an instance creates one HttpClient, later calls on
 * that instance reuse it, and Dispose releases it. Each method blocks on the asynchronous HTTP
 * calls through Result. The static Download wraps one SaveFile call in a short-lived instance, so
 * that instance's client is disposed when the call returns.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Drawing;
using System.IO;

namespace IxviVex
{
    public class DownloadFile : IDisposable
    {
        /// <summary>
        /// Null until the first request, then shared by SaveFile, GetImage and GetBitmap.
        /// </summary>
        HttpClient httpClient;
        public DownloadFile()
        {
        }

        public void Dispose()
        {
            if (httpClient != null) httpClient.Dispose();
        }

        public string SaveFile(string Uri, string saveToFolder)
        {
            HttpResponseMessage response;
            
            // True when no client exists yet, so only the first call on an instance creates one.
            bool hasClient = httpClient is null;
            if(hasClient)httpClient = new HttpClient();

            string saveTo = "";

            // A trailing backslash lets folder and file name be joined by plain concatenation
            // below, e.g. "C:\dl" becomes "C:\dl\".
            bool b = !saveToFolder.EndsWith("\\");
            if (b)
            {
                saveToFolder += "\\";
            }

            if (System.IO.Directory.Exists(saveToFolder))
            {
                response = httpClient.GetAsync(Uri).Result;
            }
            else
            {
                System.IO.Directory.CreateDirectory(saveToFolder);
                response = httpClient.GetAsync(Uri).Result;
            }

            // Uses the server's Content-Disposition file name if present, else the request path,
            // e.g. "/files/a.zip" gives "a.zip"; quotes are stripped and GetFileName drops any
            // directory part.
            string headerName = response.Content.Headers.ContentDisposition?.FileName;
            string name = Path.GetFileName((headerName ?? response.RequestMessage.RequestUri.AbsolutePath).Replace("\"", ""));
            string filename = saveToFolder + name;

            string fullFolder = Path.GetFullPath(saveToFolder);
            string fullFile = Path.GetFullPath(filename);
            // Rejects an empty name, "." or "..", and any resolved path not strictly longer than
            // and prefixed by the resolved folder, so the file is written only beneath that
            // folder.
            if (name.Length == 0 || name == "." || name == ".."
                || !fullFile.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase)
                || fullFile.Length <= fullFolder.Length)
            {
                throw new InvalidDataException("The file name supplied by the server is not valid.");
            }

            byte[] content = response.Content.ReadAsByteArrayAsync().Result;

            // An existing file with the same name is overwritten.
            System.IO.File.WriteAllBytes(filename, content);

            saveTo = filename;

            return saveTo;
        }

        public Image GetImage(string Uri)
        {
            bool hasClient = httpClient == null;
            HttpResponseMessage response;

            if (hasClient) httpClient = new HttpClient();
            
            response = httpClient.GetAsync(Uri).Result;
            var content = response.Content.ReadAsByteArrayAsync().Result;

            // The stream must stay open for the lifetime of the image.
            var imageStream = new System.IO.MemoryStream(content);
            return Image.FromStream(imageStream);
        }

        public Bitmap GetBitmap(string Uri)
        {
            bool hasClient = httpClient == null;
            HttpResponseMessage response;

            if (hasClient) httpClient = new HttpClient();

            response = httpClient.GetAsync(Uri).Result;
            
            var content = response.Content.ReadAsByteArrayAsync().Result;

            // The stream must stay open for the lifetime of the bitmap.
            var imageStream = new System.IO.MemoryStream(content);
            return new Bitmap(imageStream);
        }


        /// <summary>
        /// Suits one-off saves; keeping an instance avoids a new HttpClient for each download.
        /// </summary>
        public static string Download(string Uri, string saveToFolder)
        {
            using (DownloadFile DownloadFile = new DownloadFile())
            {
                return DownloadFile.SaveFile(Uri, saveToFolder);
            }
        }


    }
}
