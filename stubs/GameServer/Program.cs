// Stand-in of the game's server, not the server itself: see GameServer.cs.
using Microsoft.Extensions.Hosting;

// Usage: dotnet run --project stubs/GameServer [https://localhost:PORT]
GameServer.Start(args.Length > 0 ? args[0] : "https://localhost:5001").WaitForShutdown();
