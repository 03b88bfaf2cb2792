/*
 * Checks two console helpers. PasswordGenerator is tested for its output and its validator.
 * SSLGenerator is tested for its certificate authority and for a server certificate signed with
 * that authority's key, verified by building an X509 chain that trusts only that authority.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using OBLAVIK.Melletor.GasAnalyserManager.ServiceConsole.Helpers;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace ServiceConsole.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void GeneratedPasswordsMeetTheRulesTheAccountTestChecks()
        {
            string first = PasswordGenerator.Generate(16);
            Assert.Equal(16, first.Length);
            Assert.True(PasswordGenerator.ValidatePassword(first, 16));
            // Two 16-character passwords in a row differ.
            Assert.NotEqual(first, PasswordGenerator.Generate(16));

            // Each rejected case breaks exactly one rule. A 15-character password is below the
            // minimum of 16. The four 17-character strings lack, in turn, an upper-case letter, a
            // lower-case letter, a digit and a symbol. Null is rejected too.
            Assert.False(PasswordGenerator.ValidatePassword(PasswordGenerator.Generate(15), 16));
            Assert.False(PasswordGenerator.ValidatePassword("abcdefgh12345678!", 16));
            Assert.False(PasswordGenerator.ValidatePassword("ABCDEFGH12345678!", 16));
            Assert.False(PasswordGenerator.ValidatePassword("ABCDEFGHabcdefgh!", 16));
            Assert.False(PasswordGenerator.ValidatePassword("ABCDEFGHabcd12345", 16));
            Assert.False(PasswordGenerator.ValidatePassword(null, 16));
        }

        [Fact]
        public void ServerCertificateIsIssuedByTheCertificateAuthorityAndChainsToIt()
        {
            // As the console's configuration run does: a CA, then a certificate for the service's host name signed with its key.
            string password = PasswordGenerator.Generate(16);
            // Starts null and is filled through ref with the authority's private key, which then
            // signs the server certificate.
            AsymmetricKeyParameter key = null;
            X509Certificate2 ca = SSLGenerator.CreateCertificateAuthorityCertificate("CN=GAMServiceCA", password, ref key);
            X509Certificate2 server = SSLGenerator.CreateSelfSignedCertificateBasedOnCertificateAuthorityPrivateKey("gam.example.test", "CN=GAMServiceCA", key, password);

            Assert.True(key.IsPrivate);
            // The authority certificate comes back without its private key, which is held only in
            // key. The server certificate does carry its own.
            Assert.False(ca.HasPrivateKey);
            Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            Assert.True(server.HasPrivateKey);
            Assert.Equal("CN=gam.example.test", server.Subject);
            Assert.Equal("gam.example.test", server.GetNameInfo(X509NameType.DnsName, false));
            Assert.Contains(server.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>(),
                oid => oid.Value == "1.3.6.1.5.5.7.3.1");

            using (X509Chain chain = new X509Chain())
            {
                // Only the generated authority is trusted and revocation is not checked, so the
                // build passes only if the server certificate's signature verifies against that
                // authority. Element 0 is the server certificate and element 1 the authority.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Assert.True(chain.Build(server), string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation)));
                Assert.Equal(ca.Thumbprint, chain.ChainElements[1].Certificate.Thumbprint);
            }

            // A certificate signed with another CA's key does not chain to this one.
            AsymmetricKeyParameter otherKey = null;
            // A second authority has the same subject but a new key. The certificate it signs
            // names the same issuer, yet its signature does not verify against the trusted
            // authority's key, so the chain fails.
            SSLGenerator.CreateCertificateAuthorityCertificate("CN=GAMServiceCA", password, ref otherKey);
            X509Certificate2 forged = SSLGenerator.CreateSelfSignedCertificateBasedOnCertificateAuthorityPrivateKey("gam.example.test", "CN=GAMServiceCA", otherKey, password);
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Assert.False(chain.Build(forged));
            }
        }
    }
}
