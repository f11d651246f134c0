// Stand-in servers for MelveRo's outside services, run alone:
//   dotnet run --project stubs/MelveRo.Stubs --urls http://127.0.0.1:5080
var app = MelveRo.Stubs.StubServer.Create(args);
app.Run();
