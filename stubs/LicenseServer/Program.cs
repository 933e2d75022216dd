// STAND-IN runner for the licence API: serves RefusingLicenseServer (which refuses every
// licence request) on the port given as the first argument, or a free one, until Enter or EOF.
using Jaltatec.Stubs.LicenseServer;

var port = args.Length > 0 && int.TryParse(args[0], out var requested) ? requested : 0;
using var server = new RefusingLicenseServer(port);
Console.WriteLine($"Refusing licence API stand-in on {server.BaseUrl} (set JALTATEC_API_URL to this).");
Console.ReadLine();
