// Stand-in for the installer UI that a setup package carries as app/Installer.App.exe. It only reads the
// manifest that Setup.exe hands it, names it and its product, and exits 0 (non-zero when it has no manifest).
using System.Web.Script.Serialization;

namespace Installer.App;

internal static class Program
{
    private static int Main(string[] args)
    {
        var index = Array.IndexOf(args, "--manifest");
        if (index < 0 || index + 1 >= args.Length)
        {
            Console.Error.WriteLine("Installer.App: --manifest <path> is required.");
            return 2;
        }

        var manifestPath = args[index + 1];
        try
        {
            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath));
            manifest.TryGetValue("productName", out var productName);
            Console.WriteLine($"Installer.App: manifest {manifestPath}, product {productName}");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Installer.App: cannot read {manifestPath}: {exception.Message}");
            return 1;
        }
    }
}
