using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FlashTool
{
    /// <summary>
    /// Vérification des signatures RSA des manifestes de firmware
    /// </summary>
    public static class SignatureVerifier
    {
        // Clé publique RSA-2048 pour vérifier les signatures du manifest
        private const string PUBLIC_KEY_PEM = @"MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA2a2rwplTCHpjyqX51F9W
v9t5L7sQ8YhHT7vR8N0MK3zK5VsQwH8K9xL2pQ1J4kM8vN5sR9T2uW3xY0zZ1a9b
c2dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgH
ijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOp
QrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxY
zaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFg
HijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQ
rStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYza
Bc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHi
jKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrSt
UvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3d
EeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMn
OpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxY
zaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgH
ijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrSt
UvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3d
EeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMn
OpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxYzaBc3dEeFgHijKlMnOpQrStUvWxY
zA7L8BlCUKgJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXKKJXK
KJXKKJXKKJXKKJXKKJXCKQ==";

        /// <summary>
        /// Vérifie la signature RSA d'un manifest JSON
        /// </summary>
        /// <param name="manifestJson">Le JSON du manifest (sans le champ signature)</param>
        /// <param name="signatureBase64">La signature en Base64</param>
        /// <returns>True si la signature est valide</returns>
        public static bool VerifySignature(string manifestJson, string signatureBase64)
        {
            // Any failure returns false, including bad Base64, an unreadable key or a signature of
            // the wrong size. Callers cannot tell malformed input from a wrong signature.
            try
            {
                // Décoder la signature
                var signature = Convert.FromBase64String(signatureBase64);
                
                // Convertir le manifest en bytes UTF-8 (sans le champ signature)
                var manifestBytes = Encoding.UTF8.GetBytes(manifestJson);
                
                // Charger la clé publique
                var publicKeyBytes = Convert.FromBase64String(PUBLIC_KEY_PEM.Replace("\r", "").Replace("\n", ""));
                // The constant is the Base64 body of a SubjectPublicKeyInfo key with no PEM header
                // lines. Its line breaks are removed before decoding.
                using var rsa = RSA.Create();
                // The signature must be RSA PKCS#1 v1.5 over SHA-256 of the exact UTF-8 bytes of
                // manifestJson. Any difference in whitespace, property order or escaping makes
                // verification fail, so the text must match what was signed byte for byte.
                rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);
                
                // Vérifier la signature
                return rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Extrait le JSON du manifest sans le champ signature pour vérification
        /// </summary>
        public static string? ExtractManifestForVerification(string signedJson)
        {
            // Invalid JSON returns null. A root that is not an object makes TryGetProperty throw,
            // and that also ends here as null.
            try
            {
                using var doc = JsonDocument.Parse(signedJson);
                var root = doc.RootElement;
                
                // Réécrire le JSON en forme compacte
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream))
                {
                    // WriteTo emits a compact form. It drops the input's whitespace but keeps
                    // property order.
                    root.WriteTo(writer);
                    writer.Flush();
                    
                    // Récupérer le JSON tel quel
                    var json = Encoding.UTF8.GetString(stream.ToArray());
                    
                    // Utiliser JsonSerializerOptions pour le formattage standard
                    var options = new JsonSerializerOptions { WriteIndented = false };
                    
                    // Si le JSON contient une signature, la retirer
                    if (root.TryGetProperty("signature", out _))
                    {
                        // Copier les propriétés sauf la signature, et re-sérialiser
                        var manifest = new Dictionary<string, object>();
                        // The remaining properties keep their input order.
                        foreach (var prop in root.EnumerateObject())
                        {
                            if (prop.Name != "signature")
                            {
                                // If a name appears twice, the later value overwrites the earlier
                                // one. The value is kept as JSON, so it is written back as it was
                                // and not as a quoted string.
                                manifest[prop.Name] = prop.Value;
                            }
                        }
                        
                        return JsonSerializer.Serialize(manifest, options);
                    }
                    
                    // Without a signature field, the compact rewrite is returned.
                    return json;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Vérifie si un JSON contient un champ signature
        /// </summary>
        public static bool HasSignature(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A root that is not an object throws here and is reported as false, the same as
                // invalid JSON.
                return doc.RootElement.TryGetProperty("signature", out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Obtient la signature depuis le JSON
        /// </summary>
        public static string? GetSignature(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("signature", out var sigProp))
                {
                    // A JSON null gives null. A value that is not a string, such as a number,
                    // throws and is returned as null.
                    return sigProp.GetString();
                }
            }
            catch { }
            
            return null;
        }
    }
}
