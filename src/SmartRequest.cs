using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalraDex
{
    /// <summary>
    /// HTTPS requests to the game's server. Every call returns at once and calls its callback
    /// once, on any thread: with the reply's text when the server answered 2xx, else with an
    /// error text that says what went wrong. A null callback is allowed.
    /// </summary>
    public static class SmartRequest
    {
        static readonly HttpClient client = new HttpClient();

        static string host;

        /// <summary>
        /// host is "name:port" without the scheme; every path is relative to it.
        /// </summary>
        public static void Initialize(string host)
        {
            SmartRequest.host = host;
        }

        /// <summary>
        /// Callback is called with exactly "Success" when page answered 2xx within timeout
        /// milliseconds.
        /// </summary>
        public static void PING(int timeout, string page, Action<string> callback)
        {
            Send(() => message(HttpMethod.Get, page, null), success, callback, timeout);
        }

        public static void GET(string path, GetParams getparams, Action<string> callback)
        {
            Send(() => message(HttpMethod.Get, path, getparams), text, callback);
        }

        public static void POST(string path, GetParams getparams, PostParams postparams, Action<string> callback)
        {
            Send(() => message(HttpMethod.Post, path, getparams, new FormUrlEncodedContent(postparams)), text, callback);
        }

        public static void PUT(string path, GetParams getparams, PostParams postparams, Action<string> callback)
        {
            Send(() => message(HttpMethod.Put, path, getparams, new FormUrlEncodedContent(postparams)), text, callback);
        }

        /// <summary>
        /// Downloads page into localFile of fileManager; callback gets "Success".
        /// </summary>
        public static void FILE_GET(FileManager fileManager, string page, GetParams getparams, Action<string> callback, string localFile)
        {
            Send(() => message(HttpMethod.Get, page, getparams), saveTo(fileManager, localFile), callback);
        }

        /// <summary>
        /// Posts the bytes of localFile of fileManager to page; callback gets the reply.
        /// </summary>
        public static void FILE_POST(FileManager fileManager, string page, GetParams getparams, string localFile, Action<string> callback)
        {
            Send(() => message(HttpMethod.Post, page, getparams, new ByteArrayContent(fileManager.readFromFile(localFile))), text, callback);
        }

        static HttpRequestMessage message(HttpMethod method, string path, GetParams getparams, HttpContent content = null)
        {
            string address = string.Format("https://{0}/{1}", host, path);
            if (getparams != null && getparams.Count > 0)
                address += "?" + getparams;

            return new HttpRequestMessage(method, address) { Content = content };
        }

        static Task<string> text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync();
        }

        internal static Task<string> success(HttpResponseMessage response)
        {
            return Task.FromResult("Success");
        }

        internal static Func<HttpResponseMessage, Task<string>> saveTo(FileManager fileManager, string localFile)
        {
            return async (response) =>
            {
                fileManager.writeToFile(localFile, await response.Content.ReadAsByteArrayAsync());
                return "Success";
            };
        }

        /// <summary>
        /// Sends the request in the background. onSuccess turns a 2xx reply into the callback's
        /// text; anything else, a thrown exception included, becomes an error text. The request
        /// is built in the background too, so a missing file or name is reported the same way.
        /// </summary>
        internal static void Send(Func<HttpRequestMessage> request, Func<HttpResponseMessage, Task<string>> onSuccess,
                                  Action<string> callback, int timeout = Timeout.Infinite)
        {
            Task.Run(async () =>
            {
                string result;
                try
                {
                    using (var cancel = new CancellationTokenSource(timeout))
                    using (var response = await client.SendAsync(request(), cancel.Token))
                    {
                        if (response.IsSuccessStatusCode)
                            result = await onSuccess(response);
                        else
                            result = string.Format("Error {0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                    }
                }
                catch (Exception e)
                {
                    result = "Error " + e.Message;
                }
                if (callback != null)
                    callback(result);
            });
        }
    }
}
