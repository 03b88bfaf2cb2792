using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers
{
    /// <summary>
    /// Makes the service's TLS certificates with BouncyCastle: a certificate authority, and a server
    /// certificate for the service's host name signed by it. The server certificate comes back with
    /// its private key, read from a PKCS#12 protected by the given password.
    /// </summary>
    public static class SSLGenerator
    {
        private static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// A self-signed CA certificate; its private key comes back in caPrivateKey.
        /// </summary>
        public static X509Certificate2 CreateCertificateAuthorityCertificate(string subjectName, string password, ref AsymmetricKeyParameter caPrivateKey)
        {
            AsymmetricCipherKeyPair keyPair = GenerateKeyPair();
            X509V3CertificateGenerator generator = CreateGenerator(new X509Name(subjectName), new X509Name(subjectName), keyPair.Public, 10);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));

            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, Random));
            // The key is handed back apart, so the certificate (which goes to the Root store and is exported for the clients) carries none.
            caPrivateKey = keyPair.Private;
            return X509CertificateLoader.LoadCertificate(certificate.GetEncoded());
        }

        /// <summary>
        /// A server certificate for the host name subjectName, issued by issuerName and signed with
        /// the issuer's private key.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificateBasedOnCertificateAuthorityPrivateKey(string subjectName, string issuerName, AsymmetricKeyParameter issuerPrivKey, string password)
        {
            AsymmetricCipherKeyPair keyPair = GenerateKeyPair();
            X509V3CertificateGenerator generator = CreateGenerator(new X509Name(issuerName), new X509Name("CN=" + subjectName), keyPair.Public, 2);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, subjectName)));

            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerPrivKey, Random));
            return ToX509Certificate2(certificate, keyPair.Private, password);
        }

        /// <summary>
        /// Adds the certificate to the store; 0 when done, else the error's HResult.
        /// </summary>
        public static int AddCertificateToSpecifiedStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            return AddToStore(new X509Store(storeName, storeLocation), cert, null);
        }

        /// <summary>
        /// Adds the certificate to the named store and lets the account read its private key, so a
        /// service running under that account can use it; 0 when done, else the error's HResult.
        /// </summary>
        public static int AddCertificateToSpecifiedStore(X509Certificate2 cert, string storeName, StoreLocation storeLocation, string accountName)
        {
            return AddToStore(new X509Store(storeName, storeLocation), cert, accountName);
        }

        private static int AddToStore(X509Store store, X509Certificate2 cert, string accountName)
        {
            try
            {
                using (store)
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }

                if (!string.IsNullOrEmpty(accountName) && cert.GetRSAPrivateKey() is RSACng rsa)
                {
                    // A persisted machine key lives in one file under ProgramData; the account gets read access to it.
                    FileInfo keyFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Microsoft", "Crypto", "Keys", rsa.Key.UniqueName));
                    string account = accountName.StartsWith(@".\") ? Environment.MachineName + accountName.Substring(1) : accountName;
                    FileSecurity security = keyFile.GetAccessControl();
                    security.AddAccessRule(new FileSystemAccessRule(new NTAccount(account), FileSystemRights.Read, AccessControlType.Allow));
                    keyFile.SetAccessControl(security);
                }

                return 0;
            }
            catch (Exception e)
            {
                return e.HResult != 0 ? e.HResult : -1;
            }
        }

        private static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(new KeyGenerationParameters(Random, 2048));
            return keyPairGenerator.GenerateKeyPair();
        }

        private static X509V3CertificateGenerator CreateGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, int years)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One.Add(new BigInteger(127, Random)));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(years));
            generator.SetPublicKey(publicKey);
            return generator;
        }

        private static X509Certificate2 ToX509Certificate2(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry entry = new X509CertificateEntry(certificate);
            store.SetKeyEntry("key", new AsymmetricKeyEntry(privateKey), new[] { entry });
            using (MemoryStream pfx = new MemoryStream())
            {
                store.Save(pfx, (password ?? string.Empty).ToCharArray(), Random);
                // Persisted in the machine's key store, so the key stays with the certificate once it is added to a store.
                return X509CertificateLoader.LoadPkcs12(pfx.ToArray(), password,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }
    }
}
