/*
 * Runs WebServices against the in-memory GameServer on a free local port and checks both the reply
 * texts and the requests the server logged. StandIn starts one server, shared by every test; each
 * test's constructor points WebServices at it again with init and gives the test its own temporary
 * folder through a FileManager. Callback calls are turned into blocking waits with a ten-second
 * limit, and calls that answer nothing are checked by polling GameServer.Requests. Requests keeps
 * every request of the run, so the checks count matches before and after an action, or look for
 * the newest match, rather than expecting an empty log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JalraDex;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>
/// The stand-in game server on a free port, shared by the tests. Before it starts, it pings
/// once, so that the ping before any init is seen.
/// </summary>
public class StandIn : IDisposable
{
    /// <summary>
    /// Written by the callback of the ping sent in the constructor, which may run on another thread
    /// after the constructor has returned.
    /// </summary>
    public string PingBeforeInit;
    public readonly string Host;
    readonly WebApplication server;

    public StandIn()
    {
        // Sent before GameServer.Start and before any test calls init, so the Ping test expects
        // this reply to be "fail".
        WebServices.PingAsync(1000, (r) => PingBeforeInit = r);
        // Port 0 lets the operating system choose a free port; the next line reads it back from
        // the app's first Url.
        server = GameServer.Start("https://127.0.0.1:0");
        Host = "localhost:" + new Uri(server.Urls.First()).Port;
    }

    public void Dispose()
    {
        // Dispose is synchronous, so the server's StopAsync is waited on here.
        server.StopAsync().Wait();
    }
}

/// <summary>
/// Through IClassFixture, xUnit builds one StandIn for this class and passes that same instance to
/// every test's constructor.
/// </summary>
public class WebServicesTests : IClassFixture<StandIn>
{
    readonly StandIn standIn;
    readonly FileManager files;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so this initializer gives each test
    /// a fresh folder, and files from one test never reach another.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public WebServicesTests(StandIn standIn)
    {
        this.standIn = standIn;
        files = new FileManager(folder);
        // Runs before every test because the Ping test points WebServices at a closed port;
        // without this, tests run after it would keep that host.
        WebServices.init(standIn.Host);
    }

    /// <summary>
    /// BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so the written file
    /// holds exactly Data.
    /// </summary>
    class Bytes : IBinarizable
    {
        public byte[] Data;
        public void Binarize(BinaryWriter writer) { writer.Write(Data); }
    }

    /// <summary>
    /// Uses TaskCompletionSource.SetResult as the callback, then blocks for up to 10000 ms; if no
    /// callback arrives, the test fails with "no reply".
    /// </summary>
    static T Wait<T>(Action<Action<T>> call)
    {
        var reply = new TaskCompletionSource<T>();
        call(reply.SetResult);
        Assert.True(reply.Task.Wait(10000), "no reply");
        return reply.Task.Result;
    }

    static string Call(Action<Action<string>> call)
    {
        return Wait(call);
    }

    /// <summary>
    /// GameServer writes each parameter as "\nname=value", so "Success\nintent=regdata\nregid=r1"
    /// splits into "Success", "intent=regdata" and "regid=r1"; for a Requests entry, the first
    /// element is "METHOD /path".
    /// </summary>
    static string[] Lines(string reply)
    {
        return reply.Split('\n');
    }

    /// <summary>
    /// Compares whole lines, so "regid=r1" does not match "regid=r12"; callers count before and
    /// after an action because the log spans the whole run.
    /// </summary>
    static int Sent(string line)
    {
        return GameServer.Requests.Count(r => Lines(r).Contains(line));
    }

    /// <summary>
    /// The last request that reached the stand-in starting with start and holding each line,
    /// for the calls that report nothing.
    /// </summary>
    static string Received(string start, params string[] lines)
    {
        // 100 tries 100 ms apart give calls that send in the background about ten seconds to reach
        // the server; LastOrDefault picks the newest match, and start matches as a prefix.
        for (int i = 0; i < 100; i++)
        {
            var found = GameServer.Requests.LastOrDefault(r => r.StartsWith(start) && lines.All(Lines(r).Contains));
            if (found != null)
                return found;
            Thread.Sleep(100);
        }
        throw new Exception("the stand-in got no " + start + " with " + string.Join(", ", lines));
    }

    /// <summary>
    /// A first line of exactly "Success" is what GameServer.Page's default branch gives before
    /// echoing the parameters it received.
    /// </summary>
    static void AssertSent(string reply, params string[] lines)
    {
        Assert.Equal("Success", Lines(reply)[0]);
        foreach (var line in lines)
            Assert.Contains(line, Lines(reply));
    }

    /// <summary>
    /// GameServer refuses an empty username or password, so a fixed non-empty password is used.
    /// </summary>
    static string LogIn(string name)
    {
        var reply = Call((cb) => WebServices.Login(name, "pw", cb));
        Assert.StartsWith("Success", reply);
        return reply;
    }

    [Fact]
    public void Ping_AnswersSuccessOnlyWhenTheServerAnswers()
    {
        Assert.Equal("fail", standIn.PingBeforeInit);

        Assert.Equal("Success", Call((cb) => WebServices.PingAsync(5000, cb)));
        Assert.True(WebServices.is_online_cached);

        // Takes a port the operating system has just handed out, then frees it, so nothing listens
        // there when the ping is sent.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        WebServices.init("localhost:" + closed);
        var reply = Call((cb) => WebServices.PingAsync(5000, cb));
        Assert.NotEqual("Success", reply);
        Assert.False(WebServices.is_online_cached);
        // The failed ping's reply is also kept as last_connection_error.
        Assert.Equal(reply, WebServices.last_connection_error);
    }

    [Fact]
    public void UnixTimestamps_ConvertAsCommented()
    {
        // 86400 seconds is one day after the epoch, giving 1970-01-02; a timestamp of 0 gives null
        // here and default(DateTime) below.
        Assert.Equal(new DateTimeOffset(1970, 1, 2, 0, 0, 0, TimeSpan.Zero), WebServices.UnixTimestampToDateTimeOf(86400));
        Assert.Null(WebServices.UnixTimestampToDateTimeOf(0));
        Assert.Equal(new DateTime(1970, 1, 2), WebServices.UnixTimestampToDateTime(86400));
        Assert.Equal(new DateTime(), WebServices.UnixTimestampToDateTime(0));
        // The 900 ms are dropped rather than rounded up: 86400.9 seconds is expected to give
        // 86400.
        Assert.Equal(86400, WebServices.DateTimeToUnixTimestamp(new DateTime(1970, 1, 2, 0, 0, 0, 900, DateTimeKind.Utc)));
    }

    [Fact]
    public void Registration_SendsItsParameters()
    {
        AssertSent(Call((cb) => WebServices.GetRegistrationData("r1", cb)), "intent=regdata", "regid=r1");
        AssertSent(Call((cb) => WebServices.register_NoBrowser("Bob", "bob@mail.test", "r1", cb)),
                   "intent=register_NoBrowser", "regid=r1", "DN=Bob", "mail=bob@mail.test");
    }

    [Fact]
    public void Login_KeepsTheTokenForAnHourAndSkipsTheServerWhileItIsValid()
    {
        var reply = LogIn("ann");
        // GameServer answers "Success Dname:{name} Token:{guid} ValidTill:{unix seconds} " with a
        // trailing space; the pattern also checks that the stored token is the one in the reply.
        Assert.Matches("^Success Dname:ann Token:" + WebServices.token + " ValidTill:\\d+ $", reply);
        // GameServer sets ValidTill one hour ahead in whole seconds; the 59 to 61 minute window
        // allows for that rounding and for the time the test takes.
        Assert.InRange(WebServices.token_expiration_time_utc.Value, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));

        int logins = Sent("intent=login2");
        // A second login with another password still answers "Success" while the token is valid,
        // and the login2 count does not change.
        Assert.Equal("Success", Call((cb) => WebServices.Login("ann", "other", cb)));
        Assert.Equal(logins, Sent("intent=login2"));

        var token = WebServices.token;
        // After clear, the next login reaches the server and gets a new Guid token.
        WebServices.clear();
        LogIn("ann");
        Assert.Equal(logins + 1, Sent("intent=login2"));
        Assert.NotEqual(token, WebServices.token);

        WebServices.clear();
        // An empty password gets GameServer's error reply, and the test expects the token to be
        // left as "".
        Assert.DoesNotMatch("^Success", Call((cb) => WebServices.Login("ann", "", cb)));
        Assert.Equal("", WebServices.token);
    }

    [Fact]
    public void Login_AsksTheServerWhenTheTokenIsExpiredUnsetOrRefused()
    {
        long hourAgo = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds();
        long hourOn = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // The three cases are a token that expired an hour ago, a ValidTill of 0, and the token
        // text "Utente non loggato" with an expiry still an hour ahead; each must cause one new
        // login2 request.
        foreach (var (token, validTill) in new[] { ("t", hourAgo), ("t", 0), ("Utente non loggato", hourOn) })
        {
            WebServices.setup(token, (int)validTill);
            int logins = Sent("intent=login2");
            LogIn("ann");
            Assert.Equal(logins + 1, Sent("intent=login2"));
        }
    }

    [Fact]
    public void Logout_EndsTheServerSessionOnlyWhenATokenIsHeld()
    {
        LogIn("ann");
        string token = WebServices.token;
        Assert.Equal("Success", Call((cb) => WebServices.Logout(cb)));
        // Checks that the logout was a POST to login.aspx carrying the token held before logging
        // out.
        Received("POST /Api/login.aspx", "intent=logout", "token=" + token);
        // the blob calls then have no session
        Assert.DoesNotMatch("^Success", Call((cb) => WebServices.GetLastSaveTimeCloud(cb)));

        WebServices.clear();
        // With no token held, Logout still answers "Success", but no logout request reaches the
        // server.
        int logouts = Sent("intent=logout");
        Assert.Equal("Success", Call((cb) => WebServices.Logout(cb)));
        Assert.Equal(logouts, Sent("intent=logout"));
    }

    [Fact]
    public void Password_ResetsByGetAndChangesByPut()
    {
        AssertSent(Call((cb) => WebServices.ResetPassword("ann", cb)), "intent=reset_pass", "username=ann");
        Received("GET /Api/login.aspx", "intent=reset_pass");
        // The space in the password checks that the form body arrives exactly as typed.
        AssertSent(Call((cb) => WebServices.ChangePassword("n3w pass", cb)), "intent=change_pass", "password=n3w pass");
        Received("PUT /Api/login.aspx", "password=n3w pass");
    }

    [Fact]
    public void Messages_SendListAndRemove()
    {
        LogIn("ann");
        string token = "token=" + WebServices.token;
        AssertSent(Call((cb) => WebServices.SendMail("bob", "hi bob", "p", 3, cb)),
                   token, "intent=messageInsert", "receiver=bob", "text=hi bob", "param=p", "icon=3");
        AssertSent(Call((cb) => WebServices.TotalMessageListRequest(cb, "123")), token, "intent=messageList", "refresh=123");
        // RemoveMail has no callback, so the request is found in the server's log.
        WebServices.RemoveMail(42);
        Received("GET /Api/messages.aspx", token, "intent=messageRemove", "mess_id=42");
    }

    [Fact]
    public void Feedback_SendLikeAndList()
    {
        AssertSent(Call((cb) => WebServices.SendNewFeedback("more maps", 5, "it", cb)),
                   "intent=newFeedback", "testo=more maps", "lang=it", "version=5");
        AssertSent(Call((cb) => WebServices.Feedback_like(9, 5, cb)), "intent=Feedback_like", "feed_id=9", "version=5");
        AssertSent(Call((cb) => WebServices.TotalFeedbackListRequest(2, 1, "en", cb)),
                   "intent=feedbackList", "page=2", "sorting=1", "lang=en");
    }

    [Fact]
    public void Changelog_ListsAPage()
    {
        AssertSent(Call((cb) => WebServices.TotalChangelogListRequest(3, "en", cb)), "intent=changelogList", "page=3", "lang=en");
    }

    [Fact]
    public void Friends_ListByGetAndChangeByPost()
    {
        // Each list call is paired with the intent it must send; every one must reach the server
        // as a GET to friends.aspx.
        var lists = new (Action<Action<string>>, string)[]
        {
            ((cb) => WebServices.ListFriends(cb), "friends"),
            ((cb) => WebServices.TotalListRequest(cb), "total_list"),
            ((cb) => WebServices.SentFriendsRequests(cb), "friendsSentRequest"),
            ((cb) => WebServices.ReceivedFriendsRequests(cb), "friendsRecRequests"),
        };
        foreach (var (call, intent) in lists)
        {
            AssertSent(Call(call), "intent=" + intent);
            Received("GET /Api/friends.aspx", "intent=" + intent);
        }

        // Each change is passed as a method group taking a friend name and a callback, and must
        // arrive as a POST with friend_name.
        var changes = new (Action<string, Action<string>>, string)[]
        {
            (WebServices.AddFriend, "add_friend"),
            (WebServices.DeleteRequest, "DeleteRequest"),
            (WebServices.Friends_RefuseLockInRequest, "DeleteAndLockRequest"),
            (WebServices.Friends_UnlockUser, "UnlockUser"),
            (WebServices.AcceptReq, "AcceptReq"),
            (WebServices.DeclineReq, "DeclineReq"),
            (WebServices.RemoveFriend, "remove_friend"),
        };
        foreach (var (call, intent) in changes)
        {
            AssertSent(Call((cb) => call("bob", cb)), "intent=" + intent, "friend_name=bob");
            Received("POST /Api/friends.aspx", "intent=" + intent, "friend_name=bob");
        }
    }

    [Fact]
    public void Shop_ListsAndRefusesAnUnpaidPurchase()
    {
        AssertSent(Call((cb) => WebServices.doomstone_purchaselist(cb)), "intent=purchaselist");
        // GameServer refuses every purchase and names the item and cost in its reply, so both
        // values must appear in the error.
        var reply = Call((cb) => WebServices.doomstone_purchase(50, "sword", cb));
        Assert.DoesNotMatch("^Success", reply);
        Assert.Contains("sword", reply);
        Assert.Contains("50", reply);
    }

    [Fact]
    public void Battle_SendsPublicDataAndDeletes()
    {
        AssertSent(Call((cb) => WebServices.SendPublicGameData("ann", 7, 2, cb)),
                   "intent=UpdatePublicData", "displayName=ann", "partyLv=7", "classPreview=2");
        AssertSent(Call((cb) => WebServices.GetPublicTable("ann", cb)), "intent=public_table", "DN_id=ann");
        AssertSent(Call((cb) => WebServices.deleteProblematicBattle("h1", cb)), "intent=deleteProblematicBattle", "hashId=h1");
        WebServices.deleteOpponentsSelection("bob");
        Received("GET /Api/battle.aspx", "intent=deleteOpponentsSelection", "DN=bob");
    }

    [Fact]
    public void Chat_SendsBodiesAsTypedCutTo255()
    {
        // The &, the accented letters, "?" and "%" check that the body is escaped in the query; an
        // unescaped & would cut the value short.
        WebServices.SendChatMessage("lobby", "ciao & è già, ok? 100%");
        Received("GET /Api/chat.aspx", "intent=insert_message", "room=lobby", "body=ciao & è già, ok? 100%");
        // 300 characters are sent and a body of exactly 255 is expected; since lines compare
        // whole, a longer body would not match.
        WebServices.SendChatMessage("long", new string('x', 300));
        Received("GET /Api/chat.aspx", "room=long", "body=" + new string('x', 255));

        // 1234567890123 is beyond the int range, so this checks the timestamp is sent in full.
        AssertSent(Call((cb) => WebServices.ReceiveChatMessages("lobby", 1234567890123, cb)),
                   "intent=get_messages", "room=lobby", "timestamp=1234567890123");
    }

    [Fact]
    public void SaveTimes_RecordAndAsk()
    {
        AssertSent(Call((cb) => WebServices.RecordSaveTime("1", "abc", cb)), "intent=save", "slot=1", "md5=abc");
        AssertSent(Call((cb) => WebServices.GetLastSaveTimeServer("1", cb)), "intent=timeutc", "slot=1");
    }

    [Fact]
    public void CloudSave_UploadsDownloadsAndDeletes()
    {
        LogIn("ann");
        // User "ann" with slot 2 makes the blob save_ann_2 in the add-saves container, as the
        // DELETE checked below shows.
        WebServices.setup_blob("ann", "Annie", 2);
        var save = new byte[] { 1, 2, 3, 250 };
        files.writeToFile("save.zip", save);

        Assert.Equal("Success", Call((cb) => WebServices.SendSave(files, "save.zip", cb)));
        Assert.Equal("Success", Call((cb) => WebServices.GetLastSave(files, cb)));
        // GetLastSave writes what it downloads to cloud.zip in the test's folder.
        Assert.Equal(save, File.ReadAllBytes(Path.Combine(folder, "cloud.zip")));

        var time = Call((cb) => WebServices.GetLastSaveTimeCloud(cb));
        // The reply is "Success-", the round-trip time, a space, then the base64 MD5 that
        // GameServer computed from the uploaded bytes.
        var parts = time.Substring("Success-".Length).Split(' ');
        Assert.StartsWith("Success-", time);
        // GameServer sends Last-Modified in the "R" format, whole seconds only, so the parsed time
        // can be slightly earlier than the upload; the window reaches a minute back.
        Assert.InRange(DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        Assert.Equal(Convert.ToBase64String(MD5.HashData(save)), parts[1]);

        WebServices.DeleteSaveBlob("ann", 2);
        Received("DELETE /add-saves/save_ann_2");
        // Once the blob is deleted, GameServer answers 404, so the download must not report
        // success.
        Assert.DoesNotMatch("^Success", Call((cb) => WebServices.GetLastSave(files, cb)));
    }

    [Fact]
    public void PublicProfile_UploadsAndDownloadsOnlyWhenNewer()
    {
        LogIn("ann");
        // An empty display name falls back to the username; a non-empty one is used in the blob
        // name.
        WebServices.setup_blob("ann", "", 1);
        Assert.Equal("public_ann", WebServices.publicDataBlobName);
        WebServices.setup_blob("ann", "Annie", 1);
        Assert.Equal("public_Annie", WebServices.publicDataBlobName);

        var profile = new byte[] { 9, 8, 7 };
        files.writeToFile("profile.bin", profile);
        Assert.Equal("Success", Call((cb) => WebServices.SendPublicBlob(files, "profile.bin", cb)));

        Assert.Equal("Success", Call((cb) => WebServices.GetLastPublicBlob(files, cb, "Annie")));
        // The profile downloaded for "Annie" is stored locally as Annie_public.bin.
        Assert.Equal(profile, File.ReadAllBytes(Path.Combine(folder, "Annie_public.bin")));

        int downloads = GameServer.Requests.Count(r => r.StartsWith("GET /add-public/public_Annie"));
        // The local copy is now newer than the blob, so no further GET for the blob may reach the
        // server.
        Assert.Equal("Success", Call((cb) => WebServices.GetLastPublicBlob(files, cb, "Annie")));
        Assert.Equal(downloads, GameServer.Requests.Count(r => r.StartsWith("GET /add-public/public_Annie")));

        // a local copy older than the blob is replaced
        files.writeToFile("Annie_public.bin", new byte[] { 0 });
        // Backdated an hour, the local file is older than the blob's Last-Modified time, so the
        // next call must download again.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "Annie_public.bin"), DateTime.UtcNow.AddHours(-1));
        Assert.Equal("Success", Call((cb) => WebServices.GetLastPublicBlob(files, cb, "Annie")));
        Assert.Equal(profile, File.ReadAllBytes(Path.Combine(folder, "Annie_public.bin")));

        // No blob exists for "nobody", so GameServer answers 404 and the call reports an error.
        Assert.DoesNotMatch("^Success", Call((cb) => WebServices.GetLastPublicBlob(files, cb, "nobody")));

        // This overload hands the bytes to the callback instead of writing a file.
        var (reply, bytes) = Wait<(string, byte[])>((done) => WebServices.GetLastPublicBlob((s, b) => done((s, b)), "Annie"));
        Assert.Equal("Success", reply);
        Assert.Equal(profile, bytes);
    }

    [Fact]
    public void Analytics_UploadsAndHandsBack()
    {
        LogIn("ann");
        var game = new byte[] { 4, 5, 6 };
        WebServices.SendAnalitics(files, new Bytes { Data = game }, 7);
        // Game id 7 becomes game_0000000007.bin, padded to ten digits, in the add-gp-analitics
        // container.
        Received("PUT /add-gp-analitics/game_0000000007.bin");
        // The test expects the local copy to be deleted after the upload, and waits up to about
        // ten seconds for that.
        for (int i = 0; i < 100 && File.Exists(Path.Combine(folder, "game_0000000007.bin")); i++)
            Thread.Sleep(100);
        Assert.False(File.Exists(Path.Combine(folder, "game_0000000007.bin")));

        var (reply, bytes) = Wait<(string, byte[])>((done) => WebServices.GetGameBlob((s, b) => done((s, b)), "game_0000000007.bin"));
        Assert.Equal("Success", reply);
        Assert.Equal(game, bytes);

        files.writeToFile("stats.csv", new byte[] { 44 });
        Assert.Equal("Success", Call((cb) => WebServices.SendBlobCSV(files, "stats.csv", cb)));
        Received("PUT /add-analitics/stats.csv");
    }

    [Fact]
    public void SqlBlobFileCalls_PostAndGetFiles()
    {
        LogIn("ann");
        WebServices.setup_blob("ann", null, 3);
        files.writeToFile("save.zip", new byte[] { 1, 2 });
        Assert.Equal("Success", Call((cb) => WebServices.SendSave(files, "save.zip", cb)));

        var getparams = new GetParams();
        getparams.Add("token", WebServices.token);
        // ByteArrayContent sets no form content type, so GameServer echoes only the query
        // parameters, here the token.
        AssertSent(Call((cb) => SmartRequest.FILE_POST(files, "Api/save_App.aspx", getparams, "save.zip", cb)), "token=" + WebServices.token);
        // The blob store checks the token query parameter, the same name AzureApi sends, so the
        // token in getparams lets this plain GET read save_ann_3.
        Assert.Equal("Success", Call((cb) => SmartRequest.FILE_GET(files, "add-saves/save_ann_3", getparams, cb, "copy.zip")));
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(folder, "copy.zip")));
    }
}
