// Stand-in for the outside services that the calendar parts call, as one small Kestrel program:
// Microsoft Graph's calendar endpoints (Bearer token), Exchange Web Services' FindItem (SOAP over https
// with a self-signed certificate, Basic authentication) and Google Calendar v3 (Bearer token).
// It answers from the JSON data file given to it (see README.md), filtered by each request's own window;
// wrong credentials get 401.
//
//   dotnet run --project stubs/Servers -- <data.json> [--http-port 5080] [--https-port 5443] [--cert FILE]
//
// --cert names the PEM file that it writes its certificate to, for the client to trust (SSL_CERT_FILE).
var options = new Dictionary<string, string> { ["http-port"] = "5080", ["https-port"] = "5443", ["cert"] = "stub-servers.pem" };
for (var i = 1; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var app = StubServers.Create(args[0], int.Parse(options["http-port"]), int.Parse(options["https-port"]), options["cert"]);
app.Run();
