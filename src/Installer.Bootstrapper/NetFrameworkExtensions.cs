using System.Reflection;
using System.Security.Cryptography;

namespace Installer.Bootstrapper;

// .NET Framework 4.8 lacks these members of later runtimes; the files call them as the runtime's own.
internal static class NetFrameworkExtensions
{
    extension(Environment)
    {
        // Setup.exe's own file: under Mono the process is mono itself, so the entry assembly is asked.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes)
        {
            // BitConverter gives "AB-01"; dropping the dashes gives "AB01", upper case as the
            // runtime's Convert.ToHexString does.
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }

    extension(SHA256)
    {
        // Hashes from the stream's current position to its end.
        public static byte[] HashData(Stream source)
        {
            using var sha256 = SHA256.Create();
            return sha256.ComputeHash(source);
        }
    }
}
