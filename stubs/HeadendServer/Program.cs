// Stand-in for the Headend server, which is not in this repository: started with
//   dotnet run --project stubs/HeadendServer -- --urls https://127.0.0.1:5443 [--data FOLDER]
// See ServerHost.Build for everything it serves.
await HeadendServer.ServerHost.Build(args).RunAsync();
