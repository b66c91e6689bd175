// Stand-in for HashAlgorithm.ComputeHashAsync(Stream) (.NET 5+), which net48 lacks.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace System.Security.Cryptography;

internal static class HashAlgorithmAsyncExtensions
{
    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream inputStream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[81_920];
        int read;
        // A null stream throws NullReferenceException here; .NET throws ArgumentNullException.
        while ((read = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            hash.TransformBlock(buffer, 0, read, null, 0);

        hash.TransformFinalBlock(buffer, 0, 0);
        return hash.Hash!;
    }
}
