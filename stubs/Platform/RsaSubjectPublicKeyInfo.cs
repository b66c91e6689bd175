// Stand-in for RSA.ImportSubjectPublicKeyInfo (.NET Core 3.0+), which net48 lacks; the DER parsing is
// handed on to BouncyCastle.
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal static class RsaSubjectPublicKeyInfoExtensions
{
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, byte[] source, out int bytesRead)
    {
        var info = SubjectPublicKeyInfo.GetInstance(source);
        if (PublicKeyFactory.CreateKey(info) is not RsaKeyParameters key || key.IsPrivate)
            throw new CryptographicException("The key is not an RSA public key.");

        rsa.ImportParameters(new RSAParameters
        {
            Modulus = key.Modulus.ToByteArrayUnsigned(),
            Exponent = key.Exponent.ToByteArrayUnsigned()
        });
        // bytesRead is the re-encoded length; .NET counts the bytes read from source.
        bytesRead = info.GetEncoded().Length;
    }
}
