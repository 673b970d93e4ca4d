/*
 * Hashes a fixed number of bytes from a stream in one pass, with or without copying them to
 * another stream, by feeding each chunk to TransformBlock before finalizing.
 */
using System.Security.Cryptography;

namespace Installer.Bootstrapper.Services;

internal static class StreamCopyExtensions
{
    public static byte[] CopyToAndHash(this Stream input, Stream output, int bufferSize, long count, HashAlgorithm algorithm)
    {
        byte[] buffer = new byte[bufferSize];
        long remaining = count;

        while (remaining > 0)
        {
            // Math.Min keeps each read within both the buffer and the remaining count, so the int
            // cast cannot overflow; for example, a count of 100000 with an 81920-byte buffer reads
            // 81920 and then 18080.
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0)
            {
                break;
            }

            output.Write(buffer, 0, read);
            _ = algorithm.TransformBlock(buffer, 0, read, null, 0);
            remaining -= read;
        }

        // This runs even when the input ends early, so the hash then covers only the bytes
        // actually read.
        _ = algorithm.TransformFinalBlock([], 0, 0);
        return algorithm.Hash ?? [];
    }

    public static byte[] ComputeHash(this HashAlgorithm algorithm, Stream input, long count)
    {
        byte[] buffer = new byte[81920];
        long remaining = count;

        while (remaining > 0)
        {
            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read <= 0)
            {
                break;
            }

            _ = algorithm.TransformBlock(buffer, 0, read, null, 0);
            remaining -= read;
        }

        _ = algorithm.TransformFinalBlock([], 0, 0);
        return algorithm.Hash ?? [];
    }
}
