// Stand-in for the vendor's licence server: refuses every key. Usage: LicenseServer [prefix]
using LicenseServer;

var prefix = args.Length > 0 ? args[0] : RefusingLicenseServer.DefaultPrefix;
using var server = new RefusingLicenseServer(prefix);
Console.WriteLine($"Licence server stand-in (refuses every key) listening on {prefix}. Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
