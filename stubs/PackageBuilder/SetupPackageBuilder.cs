// Stand-in for the packaging tool that makes the setup packages Setup.exe reads, written from
// SetupPackageExtractor's reader: a plain .zip, an encrypted .thpkg keyed to a host file, and a Setup.exe
// with a .thpkg appended to it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PackageBuilder;

public static class SetupPackageBuilder
{
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("CALRARIX-SETUP-V2");

    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "zip" when args.Length == 3:
                File.WriteAllBytes(args[2], CreateZip(args[1]));
                return 0;
            case "thpkg" when args.Length == 4:
                File.WriteAllBytes(args[3], CreateEncrypted(args[1], File.ReadAllBytes(args[2])));
                return 0;
            case "embed" when args.Length == 4:
                WriteEmbedded(args[1], args[2], args[3]);
                return 0;
            default:
                Console.Error.WriteLine("usage: PackageBuilder zip <folder> <out.zip> | thpkg <folder> <host file> <out.thpkg> | embed <folder> <Setup.exe> <out.exe>");
                return 2;
        }
    }

    // The folder holds app/Installer.App.exe and bundle/manifest.json; package-integrity.json is added at the root.
    public static byte[] CreateZip(string folder)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            var files = new List<object>();
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                var relativePath = path.Substring(folder.TrimEnd('/', '\\').Length + 1).Replace('\\', '/');
                var bytes = File.ReadAllBytes(path);
                using (var entry = archive.CreateEntry(relativePath).Open())
                {
                    entry.Write(bytes, 0, bytes.Length);
                }

                files.Add(new { path = relativePath, sha256 = Hex(Sha256(bytes)) });
            }

            using var writer = new StreamWriter(archive.CreateEntry("package-integrity.json").Open());
            writer.Write(JsonSerializer.Serialize(new { files }));
        }

        return output.ToArray();
    }

    // payload (AES-256-CBC of the zip) + IV + salt + MAC + marker + payload length, keyed to the host's bytes.
    public static byte[] CreateEncrypted(string folder, byte[] host)
    {
        var iv = RandomBytes(16);
        var salt = RandomBytes(32);
        byte[] masterKey;
        using (var hmac = new HMACSHA256(Sha256(host)))
        {
            masterKey = hmac.ComputeHash(salt);
        }

        byte[] payload;
        using (var aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Sha256([.. masterKey, .. Encoding.UTF8.GetBytes("enc")]);
            aes.IV = iv;
            using var encryptor = aes.CreateEncryptor();
            var zip = CreateZip(folder);
            payload = encryptor.TransformFinalBlock(zip, 0, zip.Length);
        }

        byte[] markerAndLength = [.. Marker, .. BitConverter.GetBytes((long)payload.Length)];
        using var macHmac = new HMACSHA256(Sha256([.. masterKey, .. Encoding.UTF8.GetBytes("mac")]));
        var mac = macHmac.ComputeHash([.. payload, .. iv, .. salt, .. markerAndLength]);
        return [.. payload, .. iv, .. salt, .. mac, .. markerAndLength];
    }

    // A new Setup.exe: the built Setup.exe + a .thpkg keyed to exactly those bytes + marker + the .thpkg's length.
    public static void WriteEmbedded(string folder, string setupExePath, string outputPath)
    {
        var host = File.ReadAllBytes(setupExePath);
        var package = CreateEncrypted(folder, host);
        File.WriteAllBytes(outputPath, [.. host, .. package, .. Marker, .. BitConverter.GetBytes((long)package.Length)]);
    }

    private static byte[] Sha256(byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(bytes);
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
}
