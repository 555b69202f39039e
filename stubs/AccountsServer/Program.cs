// Starts the stand-in account and update server: AccountsServer <port> <releases folder>.
using PelteLix.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
var releases = args.Length > 1 ? args[1] : "releases";
using var server = new AccountsServer(port, Path.Combine(AppContext.BaseDirectory, "users.json"), releases);
server.Start();
Console.WriteLine($"stand-in account server on {server.BaseUrl} (users.json beside it, releases in {Path.GetFullPath(releases)})");
await Task.Delay(Timeout.Infinite);
