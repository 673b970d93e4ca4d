namespace System.Security.Cryptography;

// .NET Framework 4.8 has no CryptographicOperations; only the member that the package check calls.
internal static class CryptographicOperations
{
    public static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        // Every byte is compared, with no early exit, so the time taken does not show where a
        // mismatch lies.
        var difference = 0;
        for (var i = 0; i < left.Length; i++)
        {
            difference |= left[i] ^ right[i];
        }

        return difference == 0;
    }
}
