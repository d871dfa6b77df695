// A plain stand-in for the central host, a server that manages other machines and is not in the
// repository. Start: dotnet run --project stubs/CentralHost -- --urls http://127.0.0.1:5080 [--seed seed.json]

CentralHostStub.CentralHostStandIn.Build(args).Run();
