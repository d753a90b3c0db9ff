/*
 * Wraps a game server's HTTP API and its cloud blob storage behind static methods and static
 * session state. init must run first: it normalises the host into an https address, hands it to
 * SmartRequest and Azure.RESTHelper, and wipes any session. Login or setup then store the token
 * and its expiry, and most later requests copy the token into their query string. Each endpoint
 * method builds GetParams, plus PostParams for body fields, with an "intent" naming the server
 * action, and passes the caller's callback on so replies arrive as raw strings. File methods
 * branch on storageMode between Azure blob calls and SmartRequest file transfers, and the save and
 * public blob names they read come from setup_blob, which must run before them.
 */
using System;
using System.Globalization;

namespace JalraDex
{
    public static class WebServices
    {

        /// <summary>
        /// Backends a file method can use: SqlBlobs goes through SmartRequest FILE_GET/FILE_POST
        /// with an app folder name, AzureBlobStorage through Azure.AzureApi with a container and
        /// blob name.
        /// </summary>
        enum FileStorageMode { SqlBlobs, AzureBlobStorage };

        /// <summary>
        /// Every file method branches on this value; GetLastSaveTimeCloud, GetGameBlob, the
        /// byte-array GetLastPublicBlob and SendBlobCSV act only in AzureBlobStorage mode and in
        /// the other mode send nothing and never call back.
        /// </summary>
        static FileStorageMode storageMode = FileStorageMode.AzureBlobStorage;

        /// <summary>
        /// Expiry of the current token; null means none is known, and token_valid then treats the
        /// session as invalid. setup fills it from a Unix timestamp and clear nulls it.
        /// </summary>
        public static DateTimeOffset? token_expiration_time_utc;

        /// <summary>
        /// Built by init; while it is still null PingAsync reports "fail" without sending a
        /// request.
        /// </summary>
        static Uri url;

        /// <summary>
        /// Written only by PingAsync: true when the last ping returned exactly "Success", false
        /// after any other reply or when init has not run.
        /// </summary>
        public static bool is_online_cached = false;

        /// <summary>
        /// Set by init and never reset in this class.
        /// </summary>
        public static bool initialized;

        /// <summary>
        /// Session token copied into most requests; empty means logged out, which Logout checks to
        /// skip the server call.
        /// </summary>
        public static string token = "";

        /// <summary>
        /// Blob names for the current player's save slot and public data, filled by setup_blob; the
        /// cloud save and public upload methods read them, so setup_blob must run before those
        /// calls.
        /// </summary>
        public static string saveDataBlobName;
        public static string publicDataBlobName;

        /// <summary>
        /// Save blob is "save_{username}_{slot}", e.g. user "ann" with slot 2 gives "save_ann_2";
        /// the remote public blob is "public_{name}" and the local public copy "{name}_public.bin",
        /// e.g. "ann_public.bin".
        /// </summary>
        public static string saveDataBlob_format = "save_{0}_{1}";
        public static string remote_publicDataBlob_format = "public_{0}";
        public static string local_publicDataBlob_format = "{0}_public.bin";

        /// <summary>
        /// Azure containers for save slots and for public player data.
        /// </summary>
        static string saveContainerName = "add-saves";
        static string publicContainerName = "add-public";

        /// <summary>
        /// True only when a token is present, differs from one fixed text, has a known expiry, and
        /// that expiry is still after the current UTC time from Common.Time.systemClock; Login uses
        /// it to skip logging in again.
        /// </summary>
        static bool token_valid
        {
            get
            {
                return !string.IsNullOrEmpty(token) && token != "Utente non loggato" &&
                    token_expiration_time_utc.HasValue &&
                    token_expiration_time_utc.Value > Common.Time.systemClock.Now.UtcDateTime;
            }
        }

        public static void init(string apiurl)
        {
            apiurl = apiurl.Replace("https://", "").Replace("http://", "").Replace("www.", "");

            string completeurl = string.Format("https://{0}", apiurl);

            url = new Uri(completeurl);

            Azure.RESTHelper.apiUrl = completeurl;

            SmartRequest.Initialize(apiurl);
            initialized = true;
            // Calling clear last means that running init again also drops any earlier token and
            // expiry.
            clear();
        }

        /// <summary>
        /// Resets only this class's two token fields; the copy that setup put in
        /// Azure.RESTHelper.token is not touched here.
        /// </summary>
        public static void clear()
        {
            token = "";
            token_expiration_time_utc = null;
        }

        /// <summary>
        /// A validity timestamp of 0 or less yields a null expiry, so token_valid stays false even
        /// though a token is stored. The token is also copied to Azure.RESTHelper.token.
        /// </summary>
        public static void setup(string received_token, int token_validity_utc_timestamp)
        {
            token = received_token;
            token_expiration_time_utc = UnixTimestampToDateTimeOf(token_validity_utc_timestamp);
            Azure.RESTHelper.token = received_token;
        }

        /// <summary>
        /// The public blob uses displayname when it is non-empty and username otherwise, e.g. empty
        /// displayname and username "ann" give "public_ann". GetLastPublicBlob builds its blob name
        /// from its own user_name argument, so it finds this blob only when given the same name
        /// chosen here.
        /// </summary>
        public static void setup_blob(string username, string displayname, int slot_id)
        {
            saveDataBlobName = string.Format(saveDataBlob_format, username, slot_id);

            if (string.IsNullOrEmpty(displayname))
                publicDataBlobName = string.Format(remote_publicDataBlob_format, username);
            else
                publicDataBlobName = string.Format(remote_publicDataBlob_format, displayname);
        }


        /// <summary>
        /// Unix epoch at zero offset, the base for all three timestamp conversions.
        /// </summary>
        static readonly DateTimeOffset epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, 0, new TimeSpan());

        /// <summary>
        /// Returns epoch plus the given seconds, e.g. 86400 gives one day after the epoch; 0 and
        /// negatives give null rather than the epoch. AddSeconds throws ArgumentOutOfRangeException
        /// if the result passes DateTimeOffset.MaxValue.
        /// </summary>
        public static DateTimeOffset? UnixTimestampToDateTimeOf(long utc_timestamp)
        {
            if (utc_timestamp > 0)
                return epoch.AddSeconds(utc_timestamp);
            else
                return null;
        }

        /// <summary>
        /// Same conversion but returns the DateTime part, whose Kind is Unspecified; non-positive
        /// input gives default(DateTime), not the epoch.
        /// </summary>
        public static DateTime UnixTimestampToDateTime(long utc_timestamp)
        {
            if (utc_timestamp > 0)
            {
                return epoch.AddSeconds(utc_timestamp).DateTime;
            }
            else
                return new DateTime();
        }

        /// <summary>
        /// The DateTime is converted implicitly to DateTimeOffset before subtracting, so a Utc-kind
        /// value counts as UTC while Local or Unspecified kinds take the machine's local offset.
        /// The cast truncates toward zero, e.g. 90.7 seconds after the epoch gives 90; times before
        /// the epoch give negatives, which the converters above map to null or default.
        /// </summary>
        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (long)(dateTime - epoch).TotalSeconds;
        }

        /// <summary>
        /// Holds the reply of the most recent failed ping; a later successful ping leaves it as it
        /// was.
        /// </summary>
        public static string last_connection_error { get; private set; }

        /// <summary>
        /// Callback is called with result "Success" if and only if there is a server
        /// responding at the specified IpAddress and you can connect without errors.
        /// </summary>
        public static void PingAsync(int timeout, Action<string> callback)
        {
            // Without init there is no address, so the call marks the client offline and reports
            // "fail" at once, before returning.
            if (url == null)
            {
                is_online_cached = false;
                if (callback != null)
                    callback("fail");
                return;
            }

            SmartRequest.PING(timeout, "pingme.html", (r) =>
            {
                // The flag and the error are set before the callback runs, so the callback already
                // sees the new is_online_cached.
                is_online_cached = (r == "Success");
                if (!is_online_cached)
                    last_connection_error = r;
                if (callback != null)
                    callback(r);

            });
        }

        /// <summary>
        /// Sends no token; regid travels in the query string, and a null regid throws
        /// NullReferenceException at its ToString call.
        /// </summary>
        public static void GetRegistrationData(string regid, Action<string> onCompleted)
        {
            string path = "Api/login.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("intent", "regdata");
            getparams.Add("regid", regid.ToString());

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Also sends no token; all four values go in the query string, and a null name, mail or
        /// regid throws at its ToString call.
        /// </summary>
        public static void register_NoBrowser(string name, string mail, string regid, Action<string> onCompleted)
        {
            string path = "Api/registerService.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("intent", "register_NoBrowser");
            getparams.Add("regid", regid.ToString());
            getparams.Add("DN", name.ToString());
            getparams.Add("mail", mail.ToString());

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// onCompleted must not be null, as both paths invoke it directly. With a still-valid token
        /// no request is made and "Success" is reported at once; otherwise the credentials go in
        /// the POST body, not the query.
        /// </summary>
        public static void Login(string name, string password, Action<string> onCompleted)
        {
            if (!token_valid)
            {
                string path = "Api/login.aspx";

                GetParams getparams;
                getparams = new GetParams();
                getparams.Add("intent", "login2");

                PostParams postparams;
                postparams = new PostParams();
                postparams.Add("username", name);
                postparams.Add("password", password);

                SmartRequest.POST(path, getparams, postparams,
                    (string s) =>
                    {
                        // Any reply starting with "Success" is parsed for a new token before
                        // onCompleted runs, so the callback sees the stored token; the raw reply
                        // is passed on unchanged either way.
                        if (s.StartsWith("Success"))
                        {
                            register_token_and_continue(name, s);
                        }
                        onCompleted(s);
                    });
            }
            else
            {
                onCompleted("Success");
            }
        }

        /// <summary>
        /// A reply that does not match the format below, including the trailing space after the
        /// digits, leaves the old token untouched. The greedy groups backtrack to the " Token:" and
        /// " ValidTill:" markers, so a display name with spaces still parses, e.g. "Success
        /// Dname:Big Al Token:t1 ValidTill:100 " gives "Big Al", "t1" and 100.
        /// </summary>
        static void register_token_and_continue(string username, string login_result)
        {
            // parsing:
            // "Success Dname:<display name> Token:<token> ValidTill:<unix timestamp> "

            var parse = System.Text.RegularExpressions.Regex.Match(login_result, "Dname\\:(.+) Token\\:(.+) ValidTill\\:(\\d+) ");
            if (parse.Success)
            {
                var newDname = parse.Groups[1].Value;
                var newToken = parse.Groups[2].Value;
                var newValidTill = 0;
                // A ValidTill beyond int range fails TryParse and leaves 0, which setup turns into
                // a null expiry, so the token is stored but token_valid is false.
                int.TryParse(parse.Groups[3].Value, out newValidTill);

                setup(newToken, newValidTill);
            }
        }

        /// <summary>
        /// An empty token means no session, so "Success" is reported without contacting the server;
        /// otherwise the token goes in the query and the POST body is empty. The local token and
        /// expiry are not changed by this method.
        /// </summary>
        public static void Logout(Action<string> onCompleted)
        {
            if (string.IsNullOrEmpty(token))
            {
                onCompleted("Success");
            }
            else
            {
                string path = "Api/login.aspx";

                GetParams getparams;
                getparams = new GetParams();
                getparams.Add("token", token);
                getparams.Add("intent", "logout");

                SmartRequest.POST(path, getparams, new PostParams(),
                    onCompleted);
            }
        }

        /// <summary>
        /// lastTimestamp is sent verbatim as "refresh". Like the other token-carrying calls, this
        /// one does not check token_valid and sends whatever token is current, even an empty one
        /// after clear.
        /// </summary>
        public static void TotalMessageListRequest(Action<string> onCompleted, string lastTimestamp)
        {
            string path = "Api/messages.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "messageList");
            getparams.Add("refresh", lastTimestamp);

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// The empty lambda discards the reply, so the caller learns nothing of success or failure.
        /// </summary>
        public static void RemoveMail(long id)
        {
            string path = "Api/messages.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "messageRemove");
            getparams.Add("mess_id", id);

            SmartRequest.GET(path, getparams, (a) => { });
        }

        /// <summary>
        /// Every field, the message text included, goes in the query string of a GET; icon_id is
        /// sent as "icon".
        /// </summary>
        public static void SendMail(string receiver, string text, string param, int icon_id, Action<string> onCompleted)
        {
            string path = "Api/messages.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "messageInsert");
            getparams.Add("receiver", receiver);
            getparams.Add("text", text);
            getparams.Add("param", param);
            getparams.Add("icon", icon_id);

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// feed_id and version travel with the token, and the reply reaches onCompleted unchanged.
        /// </summary>
        public static void Feedback_like(int id, int version, Action<string> onCompleted)
        {
            string path = "Api/feedbacks.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "Feedback_like");
            getparams.Add("feed_id", id);
            getparams.Add("version", version);

            SmartRequest.GET(path, getparams, onCompleted);
        }
        /// <summary>
        /// The feedback text goes in the GET query under "testo", together with lang and version.
        /// </summary>
        public static void SendNewFeedback(string testo, int version, string language, Action<string> onCompleted)
        {
            string path = "Api/feedbacks.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "newFeedback");
            getparams.Add("testo", testo);
            getparams.Add("lang", language);
            getparams.Add("version", version);


            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// page and sorting are sent as given; no range check happens here.
        /// </summary>
        public static void TotalFeedbackListRequest(int page, int sorting, string lang, Action<string> onCompleted)
        {
            string path = "Api/feedbacks.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("sorting", sorting);
            getparams.Add("page", page);
            getparams.Add("lang", lang);
            getparams.Add("intent", "feedbackList");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Uses its own endpoint but the same token, page and lang parameters as the feedback list.
        /// </summary>
        public static void TotalChangelogListRequest(int page, string lang, Action<string> onCompleted)
        {
            string path = "Api/changelog_utilities.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("page", page);
            getparams.Add("lang", lang);
            getparams.Add("intent", "changelogList");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// This and the next three friend queries differ only in their intent value; each sends
        /// just the token and intent.
        /// </summary>
        public static void ListFriends(Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "friends");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        public static void TotalListRequest(Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "total_list");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        public static void SentFriendsRequests(Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "friendsSentRequest");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        public static void ReceivedFriendsRequests(Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "friendsRecRequests");

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// From here to RemoveFriend every friend action has one shape: token and intent in the
        /// query, the other player's name in the POST body as friend_name.
        /// </summary>
        public static void AddFriend(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "add_friend");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        public static void DeleteRequest(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "DeleteRequest");


            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        /// <summary>
        /// Sends intent "DeleteAndLockRequest", a different server action from DeleteRequest
        /// although the payload is the same.
        /// </summary>
        public static void Friends_RefuseLockInRequest(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "DeleteAndLockRequest");


            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        public static void Friends_UnlockUser(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "UnlockUser");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        public static void AcceptReq(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "AcceptReq");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        public static void DeclineReq(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "DeclineReq");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        public static void RemoveFriend(string friend_name, Action<string> onCompleted)
        {
            string path = "Api/friends.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "remove_friend");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("friend_name", friend_name);

            SmartRequest.POST(path, getparams, postparams, onCompleted);
        }

        /// <summary>
        /// The username goes in the query, and the current token is sent along even when it is
        /// empty.
        /// </summary>
        public static void ResetPassword(string username, Action<string> onCompleted)
        {
            string path = "Api/login.aspx";
            GetParams getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "reset_pass");
            getparams.Add("username", username);

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Uses PUT rather than POST, with the new password in the body under "password".
        /// </summary>
        public static void ChangePassword(string temp_account_pass, Action<string> onCompleted)
        {
            string path = "Api/login.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "change_pass");

            PostParams postparams;
            postparams = new PostParams();
            postparams.Add("password", temp_account_pass);

            SmartRequest.PUT(path, getparams, postparams, onCompleted);
        }

        /// <summary>
        /// A null callback is passed, so the reply reaches no caller.
        /// </summary>
        public static void deleteOpponentsSelection(string dn)
        {
            string path = "Api/battle.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "deleteOpponentsSelection");
            getparams.Add("DN", dn);

            SmartRequest.GET(path, getparams, null);
        }

        /// <summary>
        /// slot is a string here, unlike the int slot_id of setup_blob; RecordSaveTime sends the
        /// same slot field with intent "save".
        /// </summary>
        public static void GetLastSaveTimeServer(string slot, Action<string> onCompleted)
        {
            string path = "Api/saves.aspx";
            GetParams getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "timeutc");
            getparams.Add("slot", slot);

            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Queries the current save blob, as named by setup_blob, in the saves container; in
        /// SqlBlobs mode nothing is sent and onCompleted is never called.
        /// </summary>
        public static void GetLastSaveTimeCloud(Action<string> onCompleted)
        {
            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.getFileTimeMd5Async(saveContainerName, saveDataBlobName, onCompleted);
            }
        }

        /// <summary>
        /// level and classPreview are sent in their string forms, and username is sent as
        /// "displayName".
        /// </summary>
        public static void SendPublicGameData(string username,int level,int classPreview, Action<string> onCompleted) {
            string path = "Api/battle.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "UpdatePublicData");
            getparams.Add("displayName", username);
            getparams.Add("partyLv", level.ToString());
            getparams.Add("classPreview", classPreview.ToString());
            
            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Both backends write to the local name "cloud.zip": Azure reads the current save blob,
        /// SqlBlobs uses the "save_App" endpoint, and the getparams built here feed only that
        /// second branch.
        /// </summary>
        public static void GetLastSave(FileManager fileManager, Action<string> onCompleted)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "get_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.getFileAsync(fileManager, "cloud.zip", saveContainerName, saveDataBlobName, onCompleted);
            }
            else
            {
                SmartRequest.FILE_GET(fileManager, "save_App", getparams, onCompleted, "cloud.zip");
            }
        }

        /// <summary>
        /// idPartita is used directly as the blob name in "add-gp-analitics", the container
        /// SendAnalitics also uploads to; the first argument is an empty string.
        /// </summary>
        public static void GetGameBlob(Action<string,byte[]> onCompleted,string idPartita){
            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.getFileAsync("", "add-gp-analitics",idPartita, onCompleted);
            }
        }
        /// <summary>
        /// Byte-array variant: reads "public_{user_name}" from the public container, with
        /// "{user_name}_public.bin" as the first argument, and acts only in Azure mode.
        /// </summary>
        public static void GetLastPublicBlob(Action<string, byte[]> onCompleted, string user_name)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("friend_name", user_name);
            getparams.Add("intent", "get_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.getFileAsync(string.Format(local_publicDataBlob_format, user_name), publicContainerName, string.Format(remote_publicDataBlob_format, user_name), onCompleted);
            }
        }

        /// <summary>
        /// Caching variant: in Azure mode it first asks for the remote blob's time and downloads
        /// only when the local copy is not newer; in SqlBlobs mode it always downloads through
        /// FILE_GET.
        /// </summary>
        public static void GetLastPublicBlob(FileManager fileManager, Action<string> onCompleted, string user_name)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("friend_name", user_name);
            getparams.Add("intent", "get_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                //download public only if there is an update
                string blobname = string.Format(remote_publicDataBlob_format, user_name);
                string local = string.Format(local_publicDataBlob_format, user_name);

                Azure.AzureApi.getFileTimeAsync(publicContainerName, blobname,
                    (s) => {
                        if (s.StartsWith("Success"))
                        {
                            // MaxValue is the fallback for an unparsable time: TryParse resets it
                            // to default on failure, so it is set again, and a bad reply downloads.
                            // Any reply not starting with "Success" always downloads.
                            DateTimeOffset remote_file_time = DateTimeOffset.MaxValue;
                            // Replace drops every "Success-" occurrence, leaving only the time
                            // text for parsing.
                            s = s.Replace("Success-", "");
                            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                                          DateTimeStyles.None, out remote_file_time))
                                remote_file_time = DateTimeOffset.MaxValue;
                            // A strictly older remote time skips the download, e.g. remote 10:00
                            // and local write 10:05 report "Success" with no transfer, while equal
                            // times still download.
                            if (remote_file_time < fileManager.GetLastWriteTime(local))
                            {
                                onCompleted("Success");
                                return;
                            }
                        }
                        // Reached on a time reply not starting with "Success", an unparsable time,
                        // or a remote blob that is not older; the download then reports through
                        // the same onCompleted.
                        Azure.AzureApi.getFileAsync(fileManager, local , publicContainerName, blobname, onCompleted);
                   });
            }
            else
            {
                SmartRequest.FILE_GET(fileManager, "blobs_App", getparams, onCompleted, string.Format(local_publicDataBlob_format, user_name));
            }
        }

        /// <summary>
        /// The same path names both the local file and the blob in "add-analitics"; acts only in
        /// Azure mode.
        /// </summary>
        public static void SendBlobCSV(FileManager fileManage, string path, Action<string> onCompleted)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "post_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.sendFileAsync(fileManage,path,
                "add-analitics", path, onCompleted);
            }
        }

        /// <summary>
        /// Uploads the local file at path to the current save blob, so setup_blob must have run
        /// first or the blob name is still null.
        /// </summary>
        public static void SendSave(FileManager fileManager, string path, Action<string> onCompleted)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "post_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.sendFileAsync(fileManager, path,
                                             saveContainerName, saveDataBlobName, onCompleted);
            }
            else
            {
                SmartRequest.FILE_POST(fileManager, "save_App", getparams, path, onCompleted);
            }
        }

        /// <summary>
        /// cost and item travel in the query string as given; this method checks neither.
        /// </summary>
        public static void doomstone_purchase(int cost, string item, Action<string> onCompleted)
        {
            string path = "Api/doomstoneShop.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "purchase");
            getparams.Add("cost", cost);
            getparams.Add("item", item);


            SmartRequest.GET(path, getparams, onCompleted);
        }

        public static void doomstone_purchaselist(Action<string> onCompleted)
        {
            string path = "Api/doomstoneShop.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "purchaselist");


            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// battleHash is sent under "hashId".
        /// </summary>
        public static void deleteProblematicBattle(string battleHash, Action<string> onCompleted)
        {
            string path = "Api/battle.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "deleteProblematicBattle");
            getparams.Add("hashId", battleHash);


            SmartRequest.GET(path, getparams, onCompleted);
        }

        /// <summary>
        /// Upload counterpart of GetLastPublicBlob, writing to the publicDataBlobName chosen by
        /// setup_blob.
        /// </summary>
        public static void SendPublicBlob(FileManager fileManager, string path, Action<string> onCompleted)
        {
            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "post_data");

            if (storageMode == FileStorageMode.AzureBlobStorage)
            {
                Azure.AzureApi.sendFileAsync(fileManager, path,
                                             publicContainerName, publicDataBlobName, onCompleted);
            }
            else
            {
                SmartRequest.FILE_POST(fileManager, "blobs_App", getparams, path, onCompleted);
            }
        }

        /// <summary>
        /// Rebuilds the name with the same format as setup_blob, so any slot can be deleted, not
        /// only the current one; no callback reports the outcome.
        /// </summary>
        public static void DeleteSaveBlob(string username, int slot_id)
        {
            var blob = string.Format(saveDataBlob_format, username, slot_id);
            Azure.AzureApi.deleteBlobAsync(saveContainerName, blob);
        }

        /// <summary>
        /// display_name is sent under "DN_id".
        /// </summary>
        public static void GetPublicTable(string display_name, Action<string> onCompleted)
        {
            string path = "Api/battle.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "public_table");
            getparams.Add("DN_id", display_name);


            SmartRequest.GET(path, getparams, onCompleted);
        }

        // ####################### CHAT #######################

        /// <summary>
        /// Sends a chat message without a callback. Bodies longer than 255 characters are truncated.
        /// </summary>
        public static void SendChatMessage(string room, string body)
        {
            // Truncation keeps the first 255 characters, e.g. a 300-character body loses its last
            // 45; a null body throws NullReferenceException at Length.
            if (body.Length > 255) body = body.Substring(0, 255);
            string path = "Api/chat.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "insert_message");
            getparams.Add("room", room);
            getparams.Add("body", body);

            // A null callback is passed, so whether the message went through is never reported.
            SmartRequest.GET(path, getparams, null);
        }

        /// <summary>
        /// Call callback with the string containing the chat messages
        /// </summary>
        public static void ReceiveChatMessages(string room, long timestamp, Action<string> onCompleted)
        {
            string path = "Api/chat.aspx";

            GetParams getparams;
            getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "get_messages");
            getparams.Add("room", room);
            // timestamp is sent as given under "timestamp"; this method does no conversion on it.
            getparams.Add("timestamp", timestamp);


            SmartRequest.GET(path, getparams, onCompleted);
        }

        // ####################### GAME ANALITICS #######################

        public static void SendAnalitics(FileManager fm, IBinarizable analitics, int game_id)
        {
            //save blob on local storage
            string filename = string.Format("game_{0:0000000000}.bin", game_id);
            // The id is zero-padded to ten digits, e.g. game_id 42 gives "game_0000000042.bin";
            // the file is written before the upload, which gets the same fm and filename.
            fm.writeToFile(filename, analitics);

            // The reply string is not inspected, so the local file is removed after failed uploads
            // as well as successful ones.
            Azure.AzureApi.sendFileAsync(fm, filename,
                                         "add-gp-analitics", filename, (s) =>
             {
                 try
                 {
                     fm.DeleteFile(filename);
                 }
                 catch
                 {
                     // swallow exception. Fails if file was not found. 
                 }
             });
        }

        // ##########################################################

        public static void RecordSaveTime(string slot, string md5, Action<string> onCompleted)
        {
            // slot and md5 go in the query with intent "save", and the reply reaches onCompleted
            // unchanged.
            string path = "Api/saves.aspx";
            GetParams getparams = new GetParams();
            getparams.Add("token", token);
            getparams.Add("intent", "save");
            getparams.Add("slot", slot);
            getparams.Add("md5", md5);

            SmartRequest.GET(path, getparams, onCompleted);
        }

    }
}
