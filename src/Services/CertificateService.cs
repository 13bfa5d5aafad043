/*
 * Supplies the HTTPS server certificate. A PFX in the common application data folder is reused if
 * it loads with the fixed passphrase. Otherwise a self-signed RSA 2048 server-authentication
 * certificate is generated for localhost, the machine name, its DNS host name and its IPv4
 * addresses, then saved and returned. GetThumbprint reads the same file without creating it and
 * returns null when the file is absent or unreadable.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FenleLio.RDSM.DataCollector.Services
{
    /// <summary>
    /// Creates (or loads) the FenleLio-RDSM-DC.pfx self-signed certificate
    /// stored in %ProgramData%\FenleLio RDS Manager Enterprise\.
    /// </summary>
    public static class CertificateService
    {
        private const string PfxFileName  = "FenleLio-RDSM-DC.pfx";
        private const string PfxPassphrase = "FenleLio-RDSM-DC-selfsigned";
        private const string CertSubject  = "FenleLio-RDSM-DC";

        public static string PfxPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FenleLio RDS Manager Enterprise",
                PfxFileName);

        public static X509Certificate2 GetOrCreate()
        {
            // Ignore stale PFX — a corrupted file throws here
            if (File.Exists(PfxPath))
            {
                // Any load failure, such as a corrupt file or a mismatched passphrase, falls
                // through to regeneration, which overwrites the file.
                try
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(
                        PfxPath, PfxPassphrase,
                        X509KeyStorageFlags.DefaultKeySet);
                }
                catch { /* fall through and regenerate */ }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(PfxPath)!);

            // The key is disposed when the method returns, which is why the certificate is
            // returned by reloading the exported bytes below.
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest(
                $"CN={CertSubject}", rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // The certificate is marked as a non-CA end-entity certificate, and its key usage is
            // limited to digital signatures.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // serverAuth

            var sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName("localhost");
            sanBuilder.AddDnsName(Environment.MachineName);
            // A failed host-entry lookup is ignored because that name is optional. The address
            // lookup below is not wrapped, so a failure there propagates to the caller.
            try { sanBuilder.AddDnsName(Dns.GetHostEntry(Environment.MachineName).HostName); } catch { }
            // Only IPv4 addresses are added; clients that reach the host by an IPv6 literal will
            // not match a SAN entry.
            foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                sanBuilder.AddIpAddress(ip);
            req.CertificateExtensions.Add(sanBuilder.Build(false));

            // Validity starts one day in the past to tolerate clock differences and runs ten years
            // ahead.
            var cert = req.CreateSelfSigned(
                DateTimeOffset.UtcNow.AddDays(-1),
                DateTimeOffset.UtcNow.AddYears(10));

            var exported = cert.Export(X509ContentType.Pfx, PfxPassphrase);
            File.WriteAllBytes(PfxPath, exported);

            // Reloading the PFX bytes gives a certificate whose private key is independent of the
            // rsa object disposed at method exit.
            return X509CertificateLoader.LoadPkcs12(exported, PfxPassphrase,
                X509KeyStorageFlags.DefaultKeySet);
        }

        public static string? GetThumbprint()
        {
            // Never creates the file, so null here means no certificate has been generated yet or
            // the file cannot be loaded.
            if (!File.Exists(PfxPath)) return null;
            try
            {
                using var c = X509CertificateLoader.LoadPkcs12FromFile(
                    PfxPath, PfxPassphrase,
                    X509KeyStorageFlags.DefaultKeySet);
                return c.Thumbprint;
            }
            catch { return null; }
        }
    }
}
