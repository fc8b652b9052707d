/*
 * Mutual TLS over any stream, with self-signed identities. A peer is identified by the SHA-256 of
 * its raw certificate, not by a CA chain. The host side accepts any client certificate that is
 * presented. The viewer side accepts only the host certificate whose hash equals the pinned one.
 * After TLS, the handshake exchanges JSON messages, each with a four-byte length in front.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace NorvoRio.Remote.Core.Security;

/// <summary>TLS mbi çdo rrjedhë, me certifikata vetë-nënshkruara të fiksuara me hash-in e tyre.</summary>
public static class SecureChannel
{
    /// <summary>
    /// SHA-256 over the DER bytes, which gives 32 bytes.
    /// </summary>
    public static byte[] Hash(X509Certificate cert) => SHA256.HashData(cert.GetRawCertData());

    /// <summary>Certifikatë ECDSA P-256 vetë-nënshkruar, si PFX.</summary>
    public static byte[] CreateIdentityPfx(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(new X500DistinguishedName("CN=" + subject), key, HashAlgorithmName.SHA256);
        // Validity starts one day back, so clock differences between machines do not make a new
        // certificate not yet valid.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        return cert.Export(X509ContentType.Pfx);
    }

    /// <summary>Ana e pajisjes: paraqet identitetin dhe kërkon certifikatën e teknikut (kontrollohet më pas me biletën).</summary>
    public static async Task<SslStream> AsHostAsync(Stream link, X509Certificate2 identity, CancellationToken ct)
    {
        // leaveInnerStreamOpen is false, so disposing ssl in the catch also closes the underlying
        // link.
        var ssl = new SslStream(link, false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity,
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert != null,
            }, ct);
            return ssl;
        }
        catch { await ssl.DisposeAsync(); throw; }
    }

    /// <summary>Ana e teknikut: paraqet identitetin dhe pranon vetëm pajisjen me hash-in e fiksuar.</summary>
    public static async Task<SslStream> AsViewerAsync(Stream link, X509Certificate2 identity, byte[] pinnedHash, CancellationToken ct)
    {
        var ssl = new SslStream(link, false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "norvorio-device",
                LocalCertificateSelectionCallback = (_, _, _, _, _) => identity,
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert != null && CryptographicOperations.FixedTimeEquals(Hash(cert), pinnedHash),
            }, ct);
            return ssl;
        }
        catch { await ssl.DisposeAsync(); throw; }
    }

    /// <summary>Mesazh JSON me gjatësi u32 LE përpara (për shtrëngimin e duarve).</summary>
    public static async Task WriteJsonAsync<T>(Stream s, T msg, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(msg, JsonSerializerOptions.Web);
        var buf = new byte[4 + json.Length];
        // For example, a 10-byte JSON body is sent as 14 bytes in one write, starting 0A 00 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(buf, json.Length);
        json.CopyTo(buf, 4);
        await s.WriteAsync(buf, ct);
        await s.FlushAsync(ct);
    }

    public static async Task<T> ReadJsonAsync<T>(Stream s, CancellationToken ct)
    {
        var head = new byte[4];
        await s.ReadExactlyAsync(head, ct);
        var n = BinaryPrimitives.ReadInt32LittleEndian(head);
        // Rejects lengths over 64 KiB and negative values, which appear when the top bit is set.
        if (n is < 0 or > 64 * 1024) throw new AuthenticationException("Mesazh i papritur gjatë lidhjes.");
        var body = new byte[n];
        await s.ReadExactlyAsync(body, ct);
        // A JSON literal null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web) ?? throw new AuthenticationException("Mesazh bosh gjatë lidhjes.");
    }
}
