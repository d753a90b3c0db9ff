namespace JalraDex.Azure
{
    /// <summary>
    /// Where AzureApi sends the blob calls, and with which session: WebServices.init sets
    /// apiUrl ("https://host:port"), WebServices.setup the token.
    /// </summary>
    public static class RESTHelper
    {
        public static string apiUrl;

        public static string token;
    }
}
