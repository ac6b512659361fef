/*
 * Reads the Authenticode signing certificate of an executable and checks its chain offline:
 * revocation is not checked. A file without a signature, such as an ELF binary or an unsigned
 * PE, is unsigned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TCPViewerPro;

internal static class SignatureVerifier
{
    internal sealed record Result(string Category, string Signer, string Status, string Detail, string CertificateFingerprintSha256);

    internal static Result Check(string path)
    {
        X509Certificate2 certificate;
        try { certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
        catch (CryptographicException ex) { return new("Unsigned", "Unknown", "No Authenticode signature", ex.Message, ""); }
        catch (Exception ex) { return new("Unavailable", "Unknown", "Signature could not be read", ex.Message, ""); }
        using (certificate)
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            var signer = certificate.GetNameInfo(X509NameType.SimpleName, false);
            var fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData));
            if (!chain.Build(certificate))
                return new("Untrusted signature", signer, "Certificate chain is not trusted",
                    string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())), fingerprint);
            var category = signer.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase) ? "Verified Microsoft" : "Verified publisher";
            return new(category, signer, "Trusted chain (checked offline; revocation not checked)", certificate.Subject, fingerprint);
        }
    }
}
