using System.Collections.Generic;

namespace LanviRix
{
    /// <summary>
    /// ASN.1 helper tables
    /// </summary>
    public static class ASN1Utilities
    {
        /// <summary>
        /// Names of the OIDs common in X.509 certificates and PKCS messages, keyed by dotted OID
        /// </summary>
        public static readonly Dictionary<string, string> OIDsToNameTable = new Dictionary<string, string>
        {
            // RSA keys and signatures
            { "1.2.840.113549.1.1.1", "rsaEncryption" },
            { "1.2.840.113549.1.1.5", "sha1WithRSAEncryption" },
            { "1.2.840.113549.1.1.11", "sha256WithRSAEncryption" },
            { "1.2.840.113549.1.1.12", "sha384WithRSAEncryption" },
            { "1.2.840.113549.1.1.13", "sha512WithRSAEncryption" },

            // ECDSA keys, signatures and curves
            { "1.2.840.10045.2.1", "ecPublicKey" },
            { "1.2.840.10045.4.3.2", "ecdsa-with-SHA256" },
            { "1.2.840.10045.4.3.3", "ecdsa-with-SHA384" },
            { "1.2.840.10045.3.1.7", "prime256v1" },
            { "1.3.132.0.34", "secp384r1" },

            // Digests
            { "1.3.14.3.2.26", "sha1" },
            { "2.16.840.1.101.3.4.2.1", "sha256" },
            { "2.16.840.1.101.3.4.2.2", "sha384" },
            { "2.16.840.1.101.3.4.2.3", "sha512" },

            // X.520 name attributes
            { "2.5.4.3", "commonName" },
            { "2.5.4.6", "countryName" },
            { "2.5.4.7", "localityName" },
            { "2.5.4.8", "stateOrProvinceName" },
            { "2.5.4.10", "organizationName" },
            { "2.5.4.11", "organizationalUnitName" },
            { "1.2.840.113549.1.9.1", "emailAddress" },

            // Certificate extensions
            { "2.5.29.14", "subjectKeyIdentifier" },
            { "2.5.29.15", "keyUsage" },
            { "2.5.29.17", "subjectAltName" },
            { "2.5.29.19", "basicConstraints" },
            { "2.5.29.31", "cRLDistributionPoints" },
            { "2.5.29.32", "certificatePolicies" },
            { "2.5.29.35", "authorityKeyIdentifier" },
            { "2.5.29.37", "extKeyUsage" },

            // PKCS#7 content types
            { "1.2.840.113549.1.7.1", "data" },
            { "1.2.840.113549.1.7.2", "signedData" },
            { "1.2.840.113549.1.7.3", "envelopedData" },

            // PKCS#9 attributes
            { "1.2.840.113549.1.9.3", "contentType" },
            { "1.2.840.113549.1.9.4", "messageDigest" },
            { "1.2.840.113549.1.9.5", "signingTime" },
        };
    } //end class ASN1Utilities
}
