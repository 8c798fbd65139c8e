// Stand-in for SQL Server: the start command. Usage:
//   dotnet run --project stubs/SqlServer -- --port 14333 --user sa --password <pw> --data <folder>
//       [--load LOGO_DB=stubs/SqlServer/logo-ornek.sql]
using SqlServerStandIn;

string? Arg(string ad) => args.SkipWhile(a => a != ad).Skip(1).FirstOrDefault();
var port = int.Parse(Arg("--port") ?? "14333", System.Globalization.CultureInfo.InvariantCulture);
var kullanici = Arg("--user") ?? "sa";
var parola = Arg("--password");
if (string.IsNullOrEmpty(parola))
{
    Console.Error.WriteLine("--password gerekli.");
    return 2;
}
var veri = Arg("--data") ?? "sqlserver-data";
using var sunucu = new TdsSunucu(veri, kullanici, parola, port);
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] != "--load") continue;
    var (db, dosya) = (args[i + 1].Split('=', 2)[0], args[i + 1].Split('=', 2)[1]);
    Console.WriteLine(sunucu.Yukle(db, dosya) ? $"{db} yüklendi: {dosya}" : $"{db} zaten var; yüklenmedi.");
}
Console.WriteLine($"SQL Server stand-in 127.0.0.1,{sunucu.Port} üzerinde; veri: {sunucu.Depo.Klasor}");
Console.WriteLine("Bağlantı: " + sunucu.BaglantiDizesi().Replace(parola, "***"));
var bitti = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => bitti.TrySetResult();
await bitti.Task;
return 0;
