// Stand-in for TCMB's bulletin site: starts the local proxy (TcmbVekili) from the command line.
// dotnet run --project stubs/Tcmb -- [--port 8089] [--dir klasör] [--pem tcmb-ca.pem]
using TcmbStub;

string? Arg(string ad)
{
    var i = Array.IndexOf(args, ad);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

var port = int.TryParse(Arg("--port"), out var p) ? p : 8089;
var klasor = Arg("--dir") ?? Path.Combine(AppContext.BaseDirectory, "bultenler");
var pem = Arg("--pem") ?? Path.Combine(Environment.CurrentDirectory, "tcmb-ca.pem");

await using var vekil = TcmbVekili.Baslat(klasor, port);
vekil.PemYaz(pem, sistemKoklerile: true);
Console.WriteLine($"TCMB vekili: http://127.0.0.1:{vekil.Port}  bültenler: {klasor}");
Console.WriteLine($"Sertifika demeti: {pem}  (SSL_CERT_FILE={pem})");

var bitti = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => bitti.TrySetResult();
await bitti.Task;
