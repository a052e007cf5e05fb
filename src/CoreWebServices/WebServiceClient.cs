/*
 * Wraps WebClient for synchronous calls. Each call gets a new client with UTF-8 encoding, plus a
 * Basic authorization header when a user name is set.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CoreWebServices {
    /// <summary>
    /// Blocking HTTP calls to serverURL + a request's path, run by the dispatcher through
    /// AsyncWebServerCaller and AsyncWebServerStreamCaller. An HTTP error or a network failure
    /// gives null.
    /// </summary>
    public class WebServiceClient {
        private string serverURL;
        private string userName;
        private string password;

        public WebServiceClient(string serverURL, string userName, string password) {
            this.serverURL = serverURL;
            this.userName = userName;
            this.password = password;
        }

        public string Get(string url, string content) {
            return Call(client => client.DownloadString(serverURL + url));
        }

        public string Post(string url, string content) {
            return Upload(url, "POST", content);
        }

        public string Put(string url, string content) {
            return Upload(url, "PUT", content);
        }

        public Stream GetStream(string url, string content) {
            // The whole body is downloaded before the stream is made, so the caller gets a
            // complete in-memory stream positioned at its start.
            return Call<Stream>(client => new MemoryStream(client.DownloadData(serverURL + url)));
        }

        private string Upload(string url, string method, string content) {
            return Call(client => {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A null body is sent as an empty one.
                return client.UploadString(serverURL + url, method, content ?? "");
            });
        }

        private T Call<T>(Func<WebClient, T> call) where T : class {
            using (WebClient client = new WebClient()) {
                client.Encoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(userName))
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                try {
                    return call(client);
                } catch (WebException ex) {
                    Console.WriteLine("WebServiceClient " + serverURL + ": " + ex.Message);
                    return null;
                }
            }
        }
    }
}
