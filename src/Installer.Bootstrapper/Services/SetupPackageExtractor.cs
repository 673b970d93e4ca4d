/*
 * Turns a setup package (an external file, or a payload appended to the bootstrapper executable)
 * into an extracted directory under the extract root, named by the package's SHA-256 stamp.
 * Extract resolves the source and reuses a cached directory when its ready marker matches the
 * stamp. Otherwise it unpacks a plain zip, or checks the MAC of an AES-CBC zip and decrypts it
 * with keys derived from a hash of the bootstrapper host bytes. Files listed in
 * package-integrity.json are then hashed, and only after that is the ready marker written. Each
 * successful run prunes stale cache directories, and a temporary embedded copy is deleted
 * afterwards.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Installer.Bootstrapper.Models;

namespace Installer.Bootstrapper.Services;

public sealed class SetupPackageExtractor
{
    /// <summary>
    /// Marker bytes expected in the footer of both the host executable and the encrypted package.
    /// Its 17 ASCII bytes count toward every footer-size calculation below.
    /// </summary>
    private static readonly byte[] EmbeddedPackageMarker = System.Text.Encoding.ASCII.GetBytes("CALRARIX-SETUP-V2");
    /// <summary>
    /// Cache directories other than the active one are deleted once their last write time is at
    /// least this old. For example, 8 days old is removed and 6 days old is kept.
    /// </summary>
    private static readonly TimeSpan CacheRetention = TimeSpan.FromDays(7);
    /// <summary>
    /// Written last into an extract directory. Its content is the package stamp, and
    /// TryReuseExtractedPackage compares against it.
    /// </summary>
    private const string CacheReadyFileName = ".bootstrap-cache-ready";
    /// <summary>
    /// Footer field sizes in bytes. The IV is one AES block, and the MAC is one HMAC-SHA256 output.
    /// </summary>
    private const int IvLength = 16;
    private const int MacLength = 32;
    private const int SaltLength = 32;

    private readonly BootstrapLocalizationService _localizer;
    /// <summary>
    /// Used only to read the default language from bundle/manifest.json once a result is built.
    /// </summary>
    private readonly BootstrapManifestReader _manifestReader = new();

    public SetupPackageExtractor(BootstrapLocalizationService localizer)
    {
        _localizer = localizer;
    }

    /// <summary>
    /// Returns the directory to launch from. A cache hit returns early, before any extraction or
    /// progress beyond the reuse step. On a fresh extraction, any failure deletes the partial
    /// directory before rethrowing, so no marker is left behind. The finally block removes a
    /// temporary embedded package copy whether extraction succeeded or threw.
    /// </summary>
    public BootstrapExtractionResult Extract(
        BootstrapLaunchOptions options,
        IProgress<BootstrapProgressUpdate>? progress = null)
    {
        Report(progress, "Prepare.Resolve.Step", "Prepare.Resolve.Detail");
        // Resolved outside the try, so if resolution throws, the finally block has nothing to
        // clean up.
        var packageSource = ResolvePackageSource(options);

        try
        {
            Directory.CreateDirectory(options.ExtractRoot);
            // The directory name is the package stamp, so identical package bytes map to the same
            // cache directory across runs.
            var extractDirectory = Path.Combine(options.ExtractRoot, packageSource.PackageStamp);

            Report(progress, "Prepare.Cache.Step", "Prepare.Cache.Detail");
            if (TryReuseExtractedPackage(extractDirectory, packageSource.PackageStamp))
            {
                // Refreshing the timestamp keeps the reused directory from aging past
                // CacheRetention while it is still in use.
                TouchDirectory(extractDirectory);
                CleanupStaleCaches(options.ExtractRoot, extractDirectory);
                Report(progress, "Prepare.Reuse.Step", "Prepare.Reuse.Detail");
                return CreateExtractionResult(packageSource, extractDirectory, reusedCache: true);
            }

            // May return a GUID-suffixed sibling instead of the stamp directory when an old copy
            // could not be removed. All later steps use this returned path.
            var actualExtractDirectory = PrepareExtractDirectory(extractDirectory);
            try
            {
                Report(progress, "Prepare.Extract.Step", "Prepare.Extract.Detail");
                if (packageSource.Format == PackageFormat.Encrypted)
                {
                    Report(progress, "Prepare.Decrypt.Step", "Prepare.Decrypt.Detail");
                    // The host length travels with the source. It is the full exe size for an
                    // external package and the payload offset for an embedded one, and it feeds
                    // key derivation.
                    ExtractEncryptedPackage(packageSource.PackagePath, options.BootstrapExecutablePath, packageSource.HostLength, actualExtractDirectory);
                }
                else
                {
                    ZipFile.ExtractToDirectory(packageSource.PackagePath, actualExtractDirectory);
                }

                Report(progress, "Prepare.Verify.Step", "Prepare.Verify.Detail");
                VerifyExtractedPackageIntegrity(actualExtractDirectory);

                // Must stay after verification. A directory that gets a marker is treated as
                // complete and reusable on later runs.
                MarkExtractDirectoryReady(actualExtractDirectory, packageSource.PackageStamp);
            }
            catch
            {
                TryDeleteDirectory(actualExtractDirectory);
                throw;
            }
            TouchDirectory(actualExtractDirectory);
            CleanupStaleCaches(options.ExtractRoot, actualExtractDirectory);
            return CreateExtractionResult(packageSource, actualExtractDirectory, reusedCache: false);
        }
        finally
        {
            if (packageSource.DeleteAfterExtract && File.Exists(packageSource.PackagePath))
            {
                TryDeleteFile(packageSource.PackagePath);
            }
        }
    }

    /// <summary>
    /// Both the app executable and the bundle manifest must exist in the directory, otherwise a
    /// FileNotFoundException carrying the localized message and path is thrown. The result also
    /// carries the manifest's default language.
    /// </summary>
    private BootstrapExtractionResult CreateExtractionResult(
        ResolvedPackageSource packageSource,
        string extractDirectory,
        bool reusedCache)
    {
        var appExecutablePath = Path.Combine(extractDirectory, "app", "Installer.App.exe");
        var manifestPath = Path.Combine(extractDirectory, "bundle", "manifest.json");

        if (!File.Exists(appExecutablePath))
        {
            throw new FileNotFoundException(_localizer.Get("Error.AppMissing"), appExecutablePath);
        }

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException(_localizer.Get("Error.ManifestMissing"), manifestPath);
        }

        return new BootstrapExtractionResult
        {
            PackagePath = packageSource.PackagePath,
            PackageSource = packageSource.SourceKind,
            ExtractDirectory = extractDirectory,
            AppExecutablePath = appExecutablePath,
            ManifestPath = manifestPath,
            ManifestLanguage = _manifestReader.ReadDefaultLanguage(manifestPath),
            ReusedCache = reusedCache
        };
    }

    /// <summary>
    /// Reuse requires all of the following: the directory, the ready marker, the app exe, the
    /// bundle manifest and the integrity manifest all exist, and the marker text (trimmed, compared
    /// case-insensitively) equals the stamp. File hashes are not rechecked here. If any IO error
    /// occurs, the directory is deleted and false is returned so a fresh extraction follows.
    /// </summary>
    private bool TryReuseExtractedPackage(string extractDirectory, string packageStamp)
    {
        var readyMarkerPath = Path.Combine(extractDirectory, CacheReadyFileName);
        if (!Directory.Exists(extractDirectory) || !File.Exists(readyMarkerPath))
        {
            return false;
        }

        try
        {
            var appExecutablePath = Path.Combine(extractDirectory, "app", "Installer.App.exe");
            var manifestPath = Path.Combine(extractDirectory, "bundle", "manifest.json");
            var integrityManifestPath = Path.Combine(extractDirectory, "package-integrity.json");
            if (!File.Exists(appExecutablePath) || !File.Exists(manifestPath) || !File.Exists(integrityManifestPath))
            {
                return false;
            }

            var cachedStamp = File.ReadAllText(readyMarkerPath).Trim();
            return cachedStamp.Equals(packageStamp, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            TryDeleteDirectory(extractDirectory);
            return false;
        }
    }

    /// <summary>
    /// Clears any stale copy of the target directory. If the recursive delete fails silently (for
    /// example a file is locked), it falls back to "&lt;dir&gt;-&lt;32 hex digits&gt;" so
    /// extraction always starts in an empty folder.
    /// </summary>
    private static string PrepareExtractDirectory(string extractDirectory)
    {
        if (!Directory.Exists(extractDirectory))
        {
            Directory.CreateDirectory(extractDirectory);
            return extractDirectory;
        }

        TryDeleteDirectory(extractDirectory);

        if (!Directory.Exists(extractDirectory))
        {
            Directory.CreateDirectory(extractDirectory);
            return extractDirectory;
        }

        var retryDirectory = $"{extractDirectory}-{Guid.NewGuid():N}";
        Directory.CreateDirectory(retryDirectory);

        return retryDirectory;
    }

    private static void MarkExtractDirectoryReady(string extractDirectory, string packageStamp)
    {
        var readyMarkerPath = Path.Combine(extractDirectory, CacheReadyFileName);
        File.WriteAllText(readyMarkerPath, packageStamp);
    }

    /// <summary>
    /// Failures are ignored. The timestamp only affects when CleanupStaleCaches considers the
    /// directory stale.
    /// </summary>
    private static void TouchDirectory(string extractDirectory)
    {
        try
        {
            Directory.SetLastWriteTimeUtc(extractDirectory, DateTime.UtcNow);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolution order: an existing explicit path is used as an external package and is never
    /// deleted. A missing path equal to the default setup-package.thpkg beside the app falls back
    /// to the embedded payload. Any other missing explicit path throws. With no path at all, the
    /// embedded payload is used. Embedded packages are always treated as encrypted temp copies to
    /// delete.
    /// </summary>
    private ResolvedPackageSource ResolvePackageSource(BootstrapLaunchOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.PackagePath) && File.Exists(options.PackagePath))
        {
            var externalPackagePath = Path.GetFullPath(options.PackagePath);
            // For external packages, the whole executable length becomes the host length used in
            // key derivation.
            var hostLength = GetBootstrapperHostLength(options.BootstrapExecutablePath);
            var packageFormat = DeterminePackageFormat(externalPackagePath);
            // Hashes the entire external file, so any byte change produces a new cache directory.
            var packageStamp = BuildPackageStamp(externalPackagePath);
            return new ResolvedPackageSource(externalPackagePath, "external", false, packageFormat, hostLength, packageStamp);
        }

        if (!string.IsNullOrWhiteSpace(options.PackagePath)
            && IsDefaultExternalPackagePath(options.PackagePath)
            && !File.Exists(options.PackagePath))
        {
            var fallbackEmbedded = TryExtractEmbeddedPackage(options.BootstrapExecutablePath);
            if (!string.IsNullOrWhiteSpace(fallbackEmbedded.PackagePath))
            {
                return new ResolvedPackageSource(fallbackEmbedded.PackagePath, "embedded", true, PackageFormat.Encrypted, fallbackEmbedded.HostLength, fallbackEmbedded.PackageStamp);
            }
        }

        // Also reached when the default path is missing and no embedded payload was found, turning
        // that case into the external-missing error.
        if (!string.IsNullOrWhiteSpace(options.PackagePath) && !File.Exists(options.PackagePath))
        {
            throw new FileNotFoundException(_localizer.Get("Error.ExternalPackageMissing"), options.PackagePath);
        }

        var embedded = TryExtractEmbeddedPackage(options.BootstrapExecutablePath);
        if (!string.IsNullOrWhiteSpace(embedded.PackagePath))
        {
            return new ResolvedPackageSource(embedded.PackagePath, "embedded", true, PackageFormat.Encrypted, embedded.HostLength, embedded.PackageStamp);
        }

        throw new FileNotFoundException(_localizer.Get("Error.PackageMissing"));
    }

    /// <summary>
    /// The MAC is validated before any decryption, so a tampered or wrongly keyed package fails
    /// with "Package MAC mismatch." and nothing is written. Decryption errors are rethrown as
    /// InvalidDataException with a localized message.
    /// </summary>
    private void ExtractEncryptedPackage(
        string encryptedPackagePath,
        string bootstrapExecutablePath,
        long hostLength,
        string extractDirectory)
    {
        var encryptedInfo = ReadEncryptedPackageInfo(encryptedPackagePath);
        var (encryptionKey, macKey) = DerivePackageKeys(bootstrapExecutablePath, hostLength, encryptedInfo.Salt);

        ValidatePackageMac(encryptedPackagePath, encryptedInfo, macKey);

        try
        {
            ExtractEncryptedArchiveEntries(encryptedPackagePath, encryptedInfo, encryptionKey, extractDirectory);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException(_localizer.Get("Error.PackageDecryptFailed"), exception);
        }
    }

    /// <summary>
    /// The footer is IV(16) + salt(32) + MAC(32) + marker(17) + length(8) = 105 bytes. Note the
    /// read order is IV, salt, MAC, which differs from the constant declarations. For a 10,105-byte
    /// file, the payload length must be between 1 and 10,000.
    /// </summary>
    private EncryptedPackageInfo ReadEncryptedPackageInfo(string encryptedPackagePath)
    {
        using var stream = File.OpenRead(encryptedPackagePath);
        var footerLength = IvLength + MacLength + SaltLength + EmbeddedPackageMarker.Length + sizeof(long);
        // A file no larger than the footer alone cannot hold any payload.
        if (stream.Length <= footerLength)
        {
            throw new InvalidDataException(_localizer.Get("Error.PackageInvalid"));
        }

        stream.Seek(-footerLength, SeekOrigin.End);
        using var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        var iv = reader.ReadBytes(IvLength);
        var salt = reader.ReadBytes(SaltLength);
        var expectedMac = reader.ReadBytes(MacLength);
        var markerValue = reader.ReadBytes(EmbeddedPackageMarker.Length);
        // BinaryReader reads this Int64 in little-endian order.
        var packageLength = reader.ReadInt64();

        if (!markerValue.SequenceEqual(EmbeddedPackageMarker))
        {
            throw new InvalidDataException(_localizer.Get("Error.PackageInvalid"));
        }

        var availablePayloadLength = stream.Length - footerLength;
        if (packageLength <= 0 || packageLength > availablePayloadLength)
        {
            throw new InvalidDataException(_localizer.Get("Error.PackageInvalid"));
        }

        return new EncryptedPackageInfo(packageLength, iv, salt, expectedMac);
    }
    /// <summary>
    /// Expects the executable to end with [package][marker][8-byte length]. For a 5,000,000-byte
    /// exe declaring 1,200,000 bytes, the package starts at 5,000,000 - 25 - 1,200,000 = 3,799,975.
    /// That offset is returned as the host length, so only the bytes before the payload feed key
    /// derivation. Every malformed case returns empty strings rather than throwing.
    /// </summary>
    private (string PackagePath, long HostLength, string PackageStamp) TryExtractEmbeddedPackage(string bootstrapExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(bootstrapExecutablePath) || !File.Exists(bootstrapExecutablePath))
        {
            return (string.Empty, 0L, string.Empty);
        }

        using var sourceStream = File.OpenRead(bootstrapExecutablePath);
        if (sourceStream.Length < EmbeddedPackageMarker.Length + sizeof(long))
        {
            return (string.Empty, 0L, string.Empty);
        }

        // The length is read before the marker. A zero or negative length means no payload, and
        // the method exits without scanning further.
        sourceStream.Seek(-sizeof(long), SeekOrigin.End);
        using var footerReader = new BinaryReader(sourceStream, System.Text.Encoding.ASCII, leaveOpen: true);
        var packageLength = footerReader.ReadInt64();
        if (packageLength <= 0)
        {
            return (string.Empty, 0L, string.Empty);
        }

        var markerOffset = sourceStream.Length - sizeof(long) - EmbeddedPackageMarker.Length;
        if (markerOffset < 0)
        {
            return (string.Empty, 0L, string.Empty);
        }

        sourceStream.Seek(markerOffset, SeekOrigin.Begin);
        var markerValue = footerReader.ReadBytes(EmbeddedPackageMarker.Length);
        if (!markerValue.SequenceEqual(EmbeddedPackageMarker))
        {
            return (string.Empty, 0L, string.Empty);
        }

        var packageOffset = sourceStream.Length - (EmbeddedPackageMarker.Length + sizeof(long)) - packageLength;
        if (packageOffset < 0)
        {
            return (string.Empty, 0L, string.Empty);
        }

        sourceStream.Seek(packageOffset, SeekOrigin.Begin);

        // Copies to a uniquely named temp file. Extract deletes it in its finally block because
        // the source is marked DeleteAfterExtract.
        var encryptedPackagePath = Path.Combine(Path.GetTempPath(), $"setup-package-{Guid.NewGuid():N}.thpkg");
        using var output = File.Create(encryptedPackagePath);
        using var sha256 = SHA256.Create();
        // The hash is computed over the copied payload bytes and hex-encoded as the stamp, so the
        // cache key depends only on the package, not the surrounding executable.
        var actualHash = sourceStream.CopyToAndHash(output, 81920, packageLength, sha256);
        return (encryptedPackagePath, packageOffset, Convert.ToHexString(actualHash));
    }

    /// <summary>
    /// masterKey = HMAC-SHA256(key: SHA-256 of the host bytes, message: salt). Separate 32-byte
    /// encryption and MAC keys are then expanded from it. The key therefore changes whenever the
    /// host bytes covered by hostLength change. A non-positive hostLength falls back to the full
    /// file size.
    /// </summary>
    private static (byte[] EncryptionKey, byte[] MacKey) DerivePackageKeys(
        string bootstrapExecutablePath,
        long hostLength,
        byte[] salt)
    {
        if (string.IsNullOrWhiteSpace(bootstrapExecutablePath) || !File.Exists(bootstrapExecutablePath))
        {
            throw new FileNotFoundException("Bootstrap executable was not found.", bootstrapExecutablePath);
        }

        if (hostLength <= 0)
        {
            hostLength = new FileInfo(bootstrapExecutablePath).Length;
        }

        using var hashStream = File.OpenRead(bootstrapExecutablePath);
        using var sha256 = SHA256.Create();
        // hostLength is passed with the stream so the hash covers the host portion selected by the
        // caller rather than necessarily the whole file.
        var hostHash = sha256.ComputeHash(hashStream, hostLength);
        using var hmac = new HMACSHA256(hostHash);
        var masterKey = hmac.ComputeHash(salt);
        return (ExpandKey(masterKey, "enc"), ExpandKey(masterKey, "mac"));
    }

    private static void ExtractEncryptedArchiveEntries(
        string encryptedPackagePath,
        EncryptedPackageInfo encryptedInfo,
        byte[] encryptionKey,
        string extractDirectory)
    {
        // The 256-bit key size matches the 32-byte SHA-256 output of ExpandKey, and the IV comes
        // from the package footer.
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = encryptionKey;
        aes.IV = encryptedInfo.Iv;

        using var decryptor = aes.CreateDecryptor();
        using var encryptedStream = File.OpenRead(encryptedPackagePath);
        // The bounded stream is given the payload length from the footer, so the decryptor and zip
        // reader are limited to that length instead of the whole file.
        using var boundedStream = new BoundedReadStream(encryptedStream, encryptedInfo.PackageLength);
        using var cryptoStream = new CryptoStream(boundedStream, decryptor, CryptoStreamMode.Read);
        using var archive = new ZipArchive(cryptoStream, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            var destinationPath = Path.GetFullPath(Path.Combine(extractDirectory, entry.FullName));
            // Each entry's full path must fall under the extraction root (case-insensitive
            // prefix), otherwise the whole extraction throws.
            if (!destinationPath.StartsWith(Path.GetFullPath(extractDirectory), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Archive entry escapes extraction directory.");
            }

            // An entry with an empty Name is a directory entry (its FullName ends with a
            // separator), so only the folder is created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            using var sourceStream = entry.Open();
            using var destinationStream = File.Create(destinationPath);
            sourceStream.CopyTo(destinationStream);
        }
    }

    /// <summary>
    /// Every entry in the "files" array needs a non-blank path and sha256. Forward slashes in paths
    /// are converted to the platform separator. Each path must resolve under the directory, exist,
    /// and match its hex SHA-256 case-insensitively. A missing array or any failing entry throws.
    /// An empty array passes.
    /// </summary>
    private void VerifyExtractedPackageIntegrity(string extractDirectory)
    {
        var integrityManifestPath = Path.Combine(extractDirectory, "package-integrity.json");
        if (!File.Exists(integrityManifestPath))
        {
            throw new FileNotFoundException(_localizer.Get("Error.IntegrityManifestMissing"), integrityManifestPath);
        }

        using var document = JsonDocument.Parse(File.ReadAllText(integrityManifestPath));
        if (!document.RootElement.TryGetProperty("files", out var filesElement) || filesElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(_localizer.Get("Error.IntegrityCheckFailed"));
        }

        foreach (var fileElement in filesElement.EnumerateArray())
        {
            if (!fileElement.TryGetProperty("path", out var pathElement) || !fileElement.TryGetProperty("sha256", out var hashElement))
            {
                throw new InvalidDataException(_localizer.Get("Error.IntegrityCheckFailed"));
            }

            var relativePath = pathElement.GetString();
            var expectedHash = hashElement.GetString();
            if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(expectedHash))
            {
                throw new InvalidDataException(_localizer.Get("Error.IntegrityCheckFailed"));
            }

            var normalizedPath = relativePath.Replace('/', Path.DirectorySeparatorChar);
            var destinationPath = Path.GetFullPath(Path.Combine(extractDirectory, normalizedPath));
            if (!destinationPath.StartsWith(Path.GetFullPath(extractDirectory), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(destinationPath))
            {
                throw new InvalidDataException(_localizer.Get("Error.IntegrityCheckFailed"));
            }

            using var fileStream = File.OpenRead(destinationPath);
            var actualHash = Convert.ToHexString(SHA256.HashData(fileStream));
            if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(_localizer.Get("Error.IntegrityCheckFailed"));
            }
        }
    }

    /// <summary>
    /// The HMAC covers the first PackageLength bytes, then IV, salt, marker and the length as
    /// machine-order bytes. The footer's stored MAC itself is excluded. The comparison uses
    /// FixedTimeEquals. If the file ends early, the loop stops and the mismatch surfaces as a MAC
    /// failure.
    /// </summary>
    private static void ValidatePackageMac(
        string encryptedPackagePath,
        EncryptedPackageInfo encryptedInfo,
        byte[] macKey)
    {
        using var hmac = new HMACSHA256(macKey);
        using var stream = File.OpenRead(encryptedPackagePath);
        var buffer = new byte[81920];
        var remaining = encryptedInfo.PackageLength;
        while (remaining > 0)
        {
            var bytesRead = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (bytesRead <= 0)
            {
                break;
            }

            hmac.TransformBlock(buffer, 0, bytesRead, null, 0);
            remaining -= bytesRead;
        }

        hmac.TransformBlock(encryptedInfo.Iv, 0, encryptedInfo.Iv.Length, null, 0);
        hmac.TransformBlock(encryptedInfo.Salt, 0, encryptedInfo.Salt.Length, null, 0);
        hmac.TransformBlock(EmbeddedPackageMarker, 0, EmbeddedPackageMarker.Length, null, 0);
        var packageLengthBytes = BitConverter.GetBytes(encryptedInfo.PackageLength);
        hmac.TransformFinalBlock(packageLengthBytes, 0, packageLengthBytes.Length);

        if (!CryptographicOperations.FixedTimeEquals(hmac.Hash ?? [], encryptedInfo.ExpectedMac))
        {
            throw new InvalidDataException("Package MAC mismatch.");
        }
    }
    /// <summary>
    /// Does nothing when no progress sink is supplied. Otherwise both keys are localized before
    /// reporting.
    /// </summary>
    private void Report(
        IProgress<BootstrapProgressUpdate>? progress,
        string stepKey,
        string detailKey)
    {
        progress?.Report(new BootstrapProgressUpdate
        {
            Step = _localizer.Get(stepKey),
            Detail = _localizer.Get(detailKey)
        });
    }

    /// <summary>
    /// Returns SHA-256(masterKey || UTF-8 label). The labels "enc" and "mac" give two independent
    /// 32-byte keys from one master key.
    /// </summary>
    private static byte[] ExpandKey(byte[] masterKey, string label)
    {
        using var sha256 = SHA256.Create();
        var labelBytes = System.Text.Encoding.UTF8.GetBytes(label);
        var buffer = new byte[masterKey.Length + labelBytes.Length];
        Buffer.BlockCopy(masterKey, 0, buffer, 0, masterKey.Length);
        Buffer.BlockCopy(labelBytes, 0, buffer, masterKey.Length, labelBytes.Length);
        return sha256.ComputeHash(buffer);
    }

    /// <summary>
    /// Only a ".zip" extension (any case) is read as a plain zip. For example, "pkg.ZIP" is plain,
    /// while "pkg.thpkg" or a file with no extension is treated as encrypted.
    /// </summary>
    private static PackageFormat DeterminePackageFormat(string packagePath)
    {
        return Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? PackageFormat.PlainZip
            : PackageFormat.Encrypted;
    }

    /// <summary>
    /// Compares the full path against setup-package.thpkg in the application base directory,
    /// ignoring case.
    /// </summary>
    private static bool IsDefaultExternalPackagePath(string packagePath)
    {
        return Path.GetFullPath(packagePath)
            .Equals(Path.Combine(AppContext.BaseDirectory, "setup-package.thpkg"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns 0 when the executable is unavailable. DerivePackageKeys would then throw on the
    /// missing file when decrypting.
    /// </summary>
    private static long GetBootstrapperHostLength(string bootstrapExecutablePath)
    {
        return !string.IsNullOrWhiteSpace(bootstrapExecutablePath) && File.Exists(bootstrapExecutablePath)
            ? new FileInfo(bootstrapExecutablePath).Length
            : 0;
    }

    private static string BuildPackageStamp(string packagePath)
    {
        using var stream = File.OpenRead(packagePath);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Runs after every successful extract or reuse. Delete failures on individual directories are
    /// swallowed so one locked folder does not stop the others.
    /// </summary>
    private static void CleanupStaleCaches(string extractRoot, string activeDirectory)
    {
        if (!Directory.Exists(extractRoot))
        {
            return;
        }

        var utcNow = DateTime.UtcNow;
        foreach (var directory in Directory.GetDirectories(extractRoot))
        {
            // Exact string comparison, so the active directory path must be passed in the same
            // form that GetDirectories returns.
            if (directory.Equals(activeDirectory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                var lastWriteTimeUtc = Directory.GetLastWriteTimeUtc(directory);
                if (utcNow - lastWriteTimeUtc >= CacheRetention)
                {
                    Directory.Delete(directory, true);
                }
            }
            catch
            {
                // Best effort cleanup for stale cache directories.
            }
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Best effort cleanup for rebuild scenarios.
        }
    }

    private enum PackageFormat
    {
        PlainZip,
        Encrypted
    }

    /// <summary>
    /// SourceKind is "external" or "embedded". DeleteAfterExtract is true only for temp copies of
    /// embedded payloads.
    /// </summary>
    private sealed record ResolvedPackageSource(
        string PackagePath,
        string SourceKind,
        bool DeleteAfterExtract,
        PackageFormat Format,
        long HostLength,
        string PackageStamp);

    /// <summary>
    /// Parsed footer values. PackageLength bounds both MAC computation and decryption.
    /// </summary>
    private sealed record EncryptedPackageInfo(
        long PackageLength,
        byte[] Iv,
        byte[] Salt,
        byte[] ExpectedMac);
}
