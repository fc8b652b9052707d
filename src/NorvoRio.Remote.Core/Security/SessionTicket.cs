/*
 * The server-signed session ticket. The record is serialized with web JSON defaults and signed
 * with ECDSA SHA-256 over those exact bytes, and both parts are base64url joined by a dot. Verify
 * checks the signature before it parses any JSON. It turns format and JSON errors into
 * CryptographicException, so callers deal with one exception type.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorvoRio.Remote.Core.Security;

/// <summary>Bileta e sesionit që nënshkruan serveri: kush lidhet, me cilën pajisje, me çfarë lejesh dhe deri kur.</summary>
public sealed record SessionTicket(string SessionId, string DeviceId, string Mode, string TechnicianId, string TechnicianName,
    string ViewerCertHash, string[] Permissions, long ExpiresAt)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Base64url pa mbushje.</summary>
    public static string B64(byte[] data) => Base64Url.EncodeToString(data);

    /// <summary>B64(json) "." B64(ECDSA-SHA256 e json-it).</summary>
    public string Sign(ECDsa serverKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        return B64(json) + "." + B64(serverKey.SignData(json, HashAlgorithmName.SHA256));
    }

    public static SessionTicket Verify(string ticket, ECDsa serverKey)
    {
        try
        {
            var parts = ticket.Split('.');
            // A ticket with no dot, or with more than one, is rejected.
            if (parts.Length != 2) throw new CryptographicException("Formë e gabuar e biletës.");
            var json = Base64Url.DecodeFromChars(parts[0]);
            // The signature is checked over the decoded bytes, so the JSON is parsed only after it
            // is authenticated.
            if (!serverKey.VerifyData(json, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                throw new CryptographicException("Nënshkrimi i biletës s'është i vlefshëm.");
            return JsonSerializer.Deserialize<SessionTicket>(json, Json) ?? throw new CryptographicException("Bileta është bosh.");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new CryptographicException("Formë e gabuar e biletës.", ex);
        }
    }
}
