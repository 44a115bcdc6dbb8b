/*
 * Checks a signed entitlement grant by base64url-decoding its payload and signature, verifying an
 * RSA SHA-256 PKCS#1 signature over the payload with an embedded public key, then parsing the
 * payload as JSON. The grant is accepted only if the machine id matches and the expiry is later
 * than the validation time. Any failed check or thrown exception returns false with a null
 * document. SerializePayload and Base64UrlEncode use the same JSON options and encoding that this
 * check reads back.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoundBoard.Auth;

public static class EntitlementGrantVerifier
{
    private const string PublicModulus = "zrwZC/Yr+SWOj+/oNhxN0ulYFpNzCptkzgClpo3KxgLzBIL58v9EFE8ytpHqdYd2FcNGzOyV8otaYrhtoxkKPCuU4gQ7heHWHNW29TyOicCEadhX+/dXENE6VWB/1CmHt6mL8Gg1m/YwQYk9GJvrFvkmJL3Qtk1u4dDB2gxoX439p/I9rt5+a0O/1BeR9/nnf7hde8SgGTduFwgbOl3vrgLeWd6prHEKt1g5pc8YY904gg3VTVgGkpxP9Pumh821gkPEt3yMsGDoETnEaF2CKo2d5wNR5qodN5R8eriIIlzPCRTia0Ma9vCJiuzmJ4yOZ7/fLoGEdQdIy50kbKC5LQ==";
    private const string PublicExponent = "AQAB";
    /// <summary>
    /// A null naming policy keeps property names exactly as declared on the document type.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    /// <summary>
    /// Checks expiry against the current UTC time.
    /// </summary>
    public static bool TryVerify(SignedEntitlements? grant, string expectedMachineId, out EntitlementDocument? document)
        => TryVerify(grant, expectedMachineId, DateTime.UtcNow, out document);

    public static bool TryVerify(SignedEntitlements? grant, string expectedMachineId, DateTime validationUtc, out EntitlementDocument? document)
    {
        document = null;
        // Null or blank inputs fail before any decoding or key work.
        if (grant == null || string.IsNullOrWhiteSpace(grant.Payload) || string.IsNullOrWhiteSpace(grant.Signature) || string.IsNullOrWhiteSpace(expectedMachineId))
            return false;

        try
        {
            var payloadBytes = Base64UrlDecode(grant.Payload);
            var signatureBytes = Base64UrlDecode(grant.Signature);

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicModulus),
                Exponent = Convert.FromBase64String(PublicExponent)
            });

            // The signature covers the raw decoded payload bytes, so it is checked before parsing,
            // and the signed JSON must match byte for byte.
            if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            var parsed = JsonSerializer.Deserialize<EntitlementDocument>(payloadBytes, JsonOptions);
            if (parsed == null)
                return false;
            // Ordinal comparison, so any difference in case fails the grant.
            if (!string.Equals(parsed.MachineId, expectedMachineId, StringComparison.Ordinal))
                return false;
            // An expiry equal to the validation time counts as expired.
            if (parsed.ExpiresAtUtc <= validationUtc)
                return false;

            document = parsed;
            return true;
        }
        catch
        {
            // Bad base64, key import errors or malformed JSON are all reported as a failed check
            // instead of being thrown.
            return false;
        }
    }

    public static byte[] SerializePayload(EntitlementDocument document)
        => JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);

    public static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // For example, a 6-character value leaves remainder 2, so two '=' are added to make 8.
        var padding = normalized.Length % 4;
        if (padding > 0)
            normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');
        return Convert.FromBase64String(normalized);
    }
}
