/*
 * Loads key material from file paths in the plugin settings. One part is the TLS client
 * certificate joined with its PEM private key, plus the CA certificate. The other is a separate
 * RSA key read from the digital_signature_key file. Each is built on first read and cached in a
 * static field, and the shown code never clears those fields. Later reads return the same objects,
 * and changes to the files are not seen.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Resto.Front.Api.SBPPlugin
{
    public static class Certificates
    {
        private static X509Certificate2Collection _collection;

        public static X509Certificate2Collection Collection
        {
            get
            {
                // A read, parse or key-conversion failure throws out of this getter before
                // _collection is assigned, so the cache stays null and the next read tries again.
                if (_collection == null)
                {
                    var collection = new X509Certificate2Collection();
                    var pem = BouncyCreateCertFromPemAndCrt(Properties.Settings.Default.certificate, Properties.Settings.Default.certificate_key);
                    var ca = new X509Certificate2(Properties.Settings.Default.certificate_ca);

                    // The client certificate with its private key goes in first, then the CA
                    // certificate; CertificateWebClient hands the whole collection to each
                    // request.
                    collection.Add(pem);
                    collection.Add(ca);
                    _collection = collection;
                }

                return _collection;
            }
        }

        private static RSA _rsaPriv;

        public static RSA RsaPrivateKey
        {
            get
            {
                // Like Collection, this is filled only on first read, and an exception leaves it
                // null so a later read retries.
                if (_rsaPriv == null)
                {
                    // A PKCS#1 key file reads as a key pair, a PKCS#8 one as the private key alone.
                    var privateKeyObj = new PemReader(new StringReader(File.ReadAllText(Properties.Settings.Default.digital_signature_key))).ReadObject();
                    // When the PEM held a key pair its Private half is taken; otherwise the read
                    // object itself is treated as the RSA private key.
                    _rsaPriv = DotNetUtilities.ToRSA(((privateKeyObj as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)?.Private ?? privateKeyObj) as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters);
                }

                return _rsaPriv;
            }
        }

        /// <summary>
        /// CopyWithPrivateKey returns a new certificate rather than changing the loaded one, which
        /// is why cert is reassigned in both branches.
        /// </summary>
        private static X509Certificate2 BouncyCreateCertFromPemAndCrt(string publicCertPath, string privatePemPath)
        {
            var cert = new X509Certificate2(publicCertPath);
            var privateKeyObj = new PemReader(new StringReader(File.ReadAllText(privatePemPath))).ReadObject();
            // A bare private-key object is converted directly; any other result is handled as a
            // key pair and its Private half is used.
            if (privateKeyObj is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)
            {
                RSA rsa = DotNetUtilities.ToRSA((Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)privateKeyObj);
                cert = cert.CopyWithPrivateKey(rsa);
            }
            else
            {
                RSA rsa = DotNetUtilities.ToRSA((privateKeyObj as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair).Private as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters);

                cert = cert.CopyWithPrivateKey(rsa);
            }
            return cert;
        }
    }
}
