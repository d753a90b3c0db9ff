using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalraDex.Azure
{
    /// <summary>
    /// Blob calls to the game server's blob store, {apiUrl}/{container}/{blob}, with the session's
    /// token from RESTHelper. Each answers a text beginning with "Success" when it worked, else an
    /// error text.
    /// </summary>
    public static class AzureApi
    {
        /// <summary>
        /// Answers "Success-" and the blob's time in the round-trip ("o") format.
        /// </summary>
        public static void getFileTimeAsync(string container, string blob, Action<string> callback)
        {
            SmartRequest.Send(() => request(HttpMethod.Head, container, blob),
                (r) => Task.FromResult("Success-" + time(r)), callback);
        }

        /// <summary>
        /// Answers as getFileTimeAsync, then a space and the blob's MD5 in base64.
        /// </summary>
        public static void getFileTimeMd5Async(string container, string blob, Action<string> callback)
        {
            SmartRequest.Send(() => request(HttpMethod.Head, container, blob),
                (r) => Task.FromResult("Success-" + time(r) + " " + Convert.ToBase64String(r.Content.Headers.ContentMD5)), callback);
        }

        /// <summary>
        /// Writes the blob's bytes to localFile of fileManager and answers "Success".
        /// </summary>
        public static void getFileAsync(FileManager fileManager, string localFile, string container, string blob, Action<string> callback)
        {
            SmartRequest.Send(() => request(HttpMethod.Get, container, blob), SmartRequest.saveTo(fileManager, localFile), callback);
        }

        /// <summary>
        /// Hands the blob's bytes to callback with "Success", or an error text and null. With no
        /// FileManager to write to, localFile is not used.
        /// </summary>
        public static void getFileAsync(string localFile, string container, string blob, Action<string, byte[]> callback)
        {
            byte[] data = null;
            SmartRequest.Send(() => request(HttpMethod.Get, container, blob),
                async (r) =>
                {
                    data = await r.Content.ReadAsByteArrayAsync();
                    return "Success";
                },
                (s) =>
                {
                    if (callback != null)
                        callback(s, data);
                });
        }

        /// <summary>
        /// Uploads the bytes of localFile of fileManager as the blob.
        /// </summary>
        public static void sendFileAsync(FileManager fileManager, string localFile, string container, string blob, Action<string> callback)
        {
            SmartRequest.Send(() => request(HttpMethod.Put, container, blob, new ByteArrayContent(fileManager.readFromFile(localFile))),
                SmartRequest.success, callback);
        }

        public static void deleteBlobAsync(string container, string blob)
        {
            SmartRequest.Send(() => request(HttpMethod.Delete, container, blob), SmartRequest.success, null);
        }

        static HttpRequestMessage request(HttpMethod method, string container, string blob, HttpContent content = null)
        {
            string address = string.Format("{0}/{1}/{2}?token={3}", RESTHelper.apiUrl, container,
                                           Uri.EscapeDataString(blob), Uri.EscapeDataString(RESTHelper.token ?? ""));
            return new HttpRequestMessage(method, address) { Content = content };
        }

        static string time(HttpResponseMessage response)
        {
            return response.Content.Headers.LastModified.Value.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
