/*
 * Decides whether a UnityWebRequest accepts a server certificate. A certificate whose public key
 * matches a fixed hex string is accepted at once; any other certificate is accepted only if a
 * chain can be built from it with default X509Chain settings.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using System.Security.Cryptography.X509Certificates;

public class AcceptAllCertificates : CertificateHandler
{
    private string pk;
    private byte[] certData;
    private X509Certificate2 caCertificate;

    /// <summary>
    /// Hex form of the expected public key, compared against GetPublicKeyString without regard to
    /// letter case.
    /// </summary>
    private static string PUB_KEY = "3082010A0282010100DCCE16C14D51E72B7AABFFEB45DC81254CAE323292821421810746D784CFE2664072891425E4470232CBFB1F32C0569DFD0F4F5A48874FFF4B5CA84D3E45E76A627E52794D2DE59C62E4A75C1E036DB2FF1ECCB4528A9D503130E971F0B60CF44C2B188C881623F460590C2B240CD4E0A28EFC0A664BDD52511C836299F2973AD9CB90CDA4A08F3FBCEC5D356D01EE182D60A14FC6A1019B0F7213B9322E040644876C7DF2A2E853DF7F8BD2490C5D425D34603F4D85E71A6680CBB9ADB5007B80CFFFFBD0B412077527A8FD29951171309B54A691111E4AE50AB89AFD73DC1901AF744A1350EC25D7F8C6E211765693FCC5A774B2A9803D5E06EEB5CE3C07AB0203010001";

    protected override bool ValidateCertificate(byte[] certificateData)
    {
        // Missing or empty data rejects the certificate before any parsing.
        if (certificateData == null || certificateData.Length == 0)
        {
            return false;
        }

        try
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData);

            string publicKey = certificate.GetPublicKeyString();
            if (publicKey != null && publicKey.Equals(PUB_KEY, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A key that does not match is still accepted if the chain builds under the platform's
            // trust settings.
            X509Chain chain = new X509Chain();
            return chain.Build(certificate);
        }
        catch (CryptographicException)
        {
            // Certificate bytes that cannot be parsed are rejected instead of throwing out of the
            // handler.
            return false;
        }
    }
}
