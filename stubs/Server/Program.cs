// Stand-in for the NorvoRio Remote server and relay: runs StubServer.
using Server;

await StubServer.Create(args).RunAsync();
