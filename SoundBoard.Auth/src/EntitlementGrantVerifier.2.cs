/*
 * Checks a signed entitlement grant. It decodes the base64url payload and signature, verifies the
 * signature with RSA PKCS#1 v1.5 over SHA-256 against an embedded public key, then parses the
 * payload as an EntitlementDocument. The document is accepted only if it is for the expected
 * machine and has not yet expired. Malformed input and exceptions yield false rather than
 * throwing. SerializePayload and Base64UrlEncode produce the same JSON form and encoding that
 * TryVerify reads.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoundBoard.Auth;

public static class EntitlementGrantVerifier
{
    /// <summary>
    /// Public key parts in standard base64, not base64url. They are decoded into RSAParameters on
    /// each verification.
    /// </summary>
    private const string PublicModulus = "zrwZC/Yr+SWOj+/oNhxN0ulYFpNzCptkzgClpo3KxgLzBIL58v9EFE8ytpHqdYd2FcNGzOyV8otaYrhtoxkKPCuU4gQ7heHWHNW29TyOicCEadhX+/dXENE6VWB/1CmHt6mL8Gg1m/YwQYk9GJvrFvkmJL3Qtk1u4dDB2gxoX439p/I9rt5+a0O/1BeR9/nnf7hde8SgGTduFwgbOl3vrgLeWd6prHEKt1g5pc8YY904gg3VTVgGkpxP9Pumh821gkPEt3yMsGDoETnEaF2CKo2d5wNR5qodN5R8eriIIlzPCRTia0Ma9vCJiuzmJ4yOZ7/fLoGEdQdIy50kbKC5LQ==";
    private const string PublicExponent = "AQAB";
    /// <summary>
    /// A null naming policy keeps C# property names as declared. Sharing these options keeps
    /// SerializePayload and TryVerify on the same JSON form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    public static bool TryVerify(SignedEntitlements? grant, string expectedMachineId, out EntitlementDocument? document)
    {
        return TryVerify(grant, expectedMachineId, DateTime.UtcNow, out document);
    }

    /// <summary>
    /// Takes the check time as a parameter so expiry can be evaluated against any instant; the
    /// overload above passes the current UTC time.
    /// </summary>
    public static bool TryVerify(SignedEntitlements? grant, string expectedMachineId, DateTime validationUtc, out EntitlementDocument? document)
    {
        document = null;

        // A null grant, a blank payload or signature, or a blank expected machine ID fails before
        // any decoding.
        if (grant is null || string.IsNullOrWhiteSpace(grant.Payload) || string.IsNullOrWhiteSpace(grant.Signature) || string.IsNullOrWhiteSpace(expectedMachineId))
        {
            return false;
        }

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

            // The signature covers the raw payload bytes, so the payload is parsed only after they
            // are proven unchanged.
            if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return false;
            }

            var parsed = JsonSerializer.Deserialize<EntitlementDocument>(payloadBytes, JsonOptions);
            if (parsed is null)
            {
                return false;
            }

            // Ordinal comparison, so machine IDs must match exactly, including letter case.
            if (!string.Equals(parsed.MachineId, expectedMachineId, StringComparison.Ordinal))
            {
                return false;
            }

            // An expiry equal to the check time already counts as expired.
            if (parsed.ExpiresAtUtc <= validationUtc)
            {
                return false;
            }

            document = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static byte[] SerializePayload(EntitlementDocument document)
    {
        return JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
    }

    /// <summary>
    /// Standard base64 with padding removed and '+' and '/' swapped for '-' and '_'. It is the
    /// inverse of Base64UrlDecode.
    /// </summary>
    public static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. A length of 10 gives padding 2 and becomes
        // 12. A length of 12 gives 4, which means no padding. A length of 9 gives 3, which
        // FromBase64String rejects with an exception that TryVerify turns into false.
        var padding = 4 - (base64.Length % 4);
        if (padding is > 0 and < 4)
        {
            base64 = base64.PadRight(base64.Length + padding, '=');
        }

        return Convert.FromBase64String(base64);
    }
}
