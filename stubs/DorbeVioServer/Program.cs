// Stand-in for the DorbeVio HTTPS API. Start it with
//   dotnet run --project stubs/DorbeVioServer -- --urls https://127.0.0.1:5443
// after stubs/make-cert.sh has made and trusted its certificate.
DorbeVioServer.StubServer.Create(args).Run();
