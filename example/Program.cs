// Usage: dotnet run --project example -- localhost:5001 <username> <password>
// Pings the server, logs in, sends and reads chat, uploads a save and downloads it again.
using System;
using System.IO;
using System.Threading.Tasks;
using JalraDex;

static string call(Action<Action<string>> request)
{
    var reply = new TaskCompletionSource<string>();
    request(reply.SetResult);
    return reply.Task.Result;
}

WebServices.init(args[0]);
Console.WriteLine("ping: " + call((cb) => WebServices.PingAsync(5000, cb)));
Console.WriteLine("login: " + call((cb) => WebServices.Login(args[1], args[2], cb)));

WebServices.SendChatMessage("lobby", "hello from the example");
Console.WriteLine("chat: " + call((cb) => WebServices.ReceiveChatMessages("lobby", 0, cb)));

var files = new FileManager(Directory.CreateTempSubdirectory().FullName);
files.writeToFile("save.zip", new byte[] { 1, 2, 3 });
WebServices.setup_blob(args[1], null, 1);
Console.WriteLine("save upload: " + call((cb) => WebServices.SendSave(files, "save.zip", cb)));
Console.WriteLine("save download: " + call((cb) => WebServices.GetLastSave(files, cb)));
Console.WriteLine("downloaded bytes: " + string.Join(",", files.readFromFile("cloud.zip")));
