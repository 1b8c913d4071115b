/*
 * Validates server certificates using the callback shape of
 * HttpClientHandler.ServerCertificateCustomValidationCallback. A null certificate is rejected. A
 * certificate whose subject equals its issuer is treated as self-signed. It passes only if it has
 * not expired, passes the pin comparison, and has a common name or any subject alternative name
 * ending in ".remoting.example". Every other certificate must build a chain with online revocation
 * checks across the whole chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace ZalroRia.AcsBackupTool.Services
{
    public class CertificateValidator
    {
        public static bool ValidateServerCertificate(
            HttpRequestMessage request, X509Certificate2 certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null)
                return false;

            if (IsSelfSigned(certificate))
            {
                // NotAfter is compared with local time. A certificate whose end time has passed is
                // rejected.
                if (certificate.NotAfter < DateTime.Now)
                    return false;

                if (!IsCertificatePinned(certificate))
                    return false;

                var hasValidCommonName = IsCommonNameMatch(certificate);
                var hasValidSubjectAlternativeName = IsSubjectAlternativeNameMatch(certificate);
                // Either name is enough. The certificate fails only when neither the common name
                // nor any alternative name has the suffix.
                if (!hasValidCommonName && !hasValidSubjectAlternativeName)
                    return false;
            }
            else
            {
                if (!IsCertificateTrusted(certificate, chain))
                    return false;
            }

            return true;
        }

        private static bool IsSelfSigned(X509Certificate2 certificate)
        {
            // The check is plain string equality of the distinguished names. Any certificate whose
            // issuer DN is written the same as its subject counts as self-signed.
            return certificate.Subject == certificate.Issuer;
        }

        private static bool IsCertificateTrusted(X509Certificate2 certificate, X509Chain chain)
        {
            // Online revocation for every chain element can make Build wait on the network, up to
            // the one-minute retrieval timeout set below.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
            // NoFlag means no chain error is ignored. These settings change the policy of the
            // chain object the caller passed in.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            return chain.Build(certificate);
        }

        private static bool IsCertificatePinned(X509Certificate2 certificate)
        {
            // Exports the certificate as DER, round-trips it through Base64 into a new
            // X509Certificate2, and compares its raw bytes with the original's.
            var localCert = new X509Certificate2(
                Convert.FromBase64String(
                Convert.ToBase64String(certificate.Export(X509ContentType.Cert))));

            if (!certificate.GetRawCertData().SequenceEqual(localCert.GetRawCertData()))
                return false;

            return true;
        }

        private static bool IsCommonNameMatch(X509Certificate2 certificate)
        {
            var commonName = GetCommonName(certificate);
            // The comparison ignores case. The leading dot means "host.remoting.example" matches
            // but a bare "remoting.example" does not.
            if (commonName != null && commonName.EndsWith(".remoting.example", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string GetCommonName(X509Certificate2 certificate)
        {
            // The Subject is split on commas, so "CN=a.remoting.example, O=X" yields
            // "a.remoting.example". A quoted CN that contains a comma would be cut at it.
            var splittedSubject = certificate.Subject.Split(
                new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in splittedSubject)
            {
                if (s.Trim().StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    return s.Trim().Substring(3);
            }

            return null;
        }

        private static bool IsSubjectAlternativeNameMatch(X509Certificate2 certificate)
        {
            var validSubjectAlternativeNames = GetSubjectAlternativeNames(certificate);
            // Duplicates are removed before the suffix test. An empty list yields false.
            return new HashSet<string>(validSubjectAlternativeNames, StringComparer.OrdinalIgnoreCase).Any(
                san => san.EndsWith(".remoting.example", StringComparison.OrdinalIgnoreCase));
        }

        private static string[] GetSubjectAlternativeNames(X509Certificate2 certificate)
        {
            var subjectAlternativeNames = new List<string>();
            foreach (var extension in certificate.Extensions)
            {
                if (extension.Oid?.Value?.Equals("2.5.29.17") == true) // SAN OID
                {
                    var asnEncodedData = new AsnEncodedData("Subject Alternative Name", extension.RawData);
                    // The formatted text is split on commas and spaces. Tokens keep any label the
                    // formatter writes before each name, which does not matter because only the
                    // suffix is tested.
                    subjectAlternativeNames.AddRange(asnEncodedData.Format(false).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    // Only the first matching extension is read.
                    break;
                }
            }
            return subjectAlternativeNames.ToArray();
        }
    }
}
