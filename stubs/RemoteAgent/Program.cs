// Stand-in for the remote agent, the server that runs on a build machine and carries out the calls
// of RemoteRalnomexMachine there. It serves the ten calls of Ralnomex.Remote.proto on this machine,
// listening on 127.0.0.1 at the port its command line gives: dotnet RemoteAgent.dll <port>
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using RemoteAgent;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options =>
    options.Listen(IPAddress.Loopback, int.Parse(args[0]), listen => listen.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();

var app = builder.Build();
app.MapGrpcService<RemoteService>();
app.Run();
