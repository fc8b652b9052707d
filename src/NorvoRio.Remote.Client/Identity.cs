using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Client;

/// <summary>This device's persisted identity: a self-signed certificate (with its private key) protected for a chosen scope,
/// plus the server-issued device id, ticket-verifier public key and server URL once registered. The certificate's
/// SHA-256 is the device pin.</summary>
public sealed class Identity
{
    readonly StorageScope _scope;
    readonly string _name;
    Stored _data;

    public X509Certificate2 Certificate { get; }
    public string CertHash { get; }   // SHA-256 of the certificate: the certificate pin.

    public string? DeviceId => _data.DeviceId;
    /// <summary>Ticket-verifier public key (PEM) issued by the server at device registration — not a client secret.</summary>
    public string? ServerTicketKeyPem => _data.ServerTicketKeyPem;

    // A stable entropy bound into DPAPI so the completed protected certificate cannot be mistaken for another purpose.
    static readonly byte[] Entropy = "NorvoRio Remote identity v1"u8.ToArray();

    Identity(StorageScope scope, string name, Stored data, X509Certificate2 cert)
    {
        _scope = scope; _name = name; _data = data; Certificate = cert;
        // The pin is computed once and is fixed for this object's life.
        CertHash = SessionTicket.B64(SecureChannel.Hash(cert));
    }

    static string FileFor(StorageScope s, string name) => Path.Combine(s.Folder, name + ".identity");

    /// <summary>Loads the persisted certificate decrypted by the scope provider, or creates a new one, when no usable file
    /// exists.</summary>
    public static Identity LoadOrCreate(StorageScope scope, string name)
    {
        // The folder is created first so the Save on first run can write.
        Directory.CreateDirectory(scope.Folder);
        string path = FileFor(scope, name);
        if (File.Exists(path))
        {
            try
            {
                var s = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path))!;
                // DPAPI ties the blob to the Windows account/scope that wrote it. A wrong-account, wrong-scope or corrupted
                // blob throws CryptographicException, so a new identity is created instead of crashing on startup.
                byte[] pfx = ProtectedData.Unprotect(s.ProtectedPfx, Entropy, scope.Protection);
                return new Identity(scope, name, s, X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet));
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException) { }
            // fall through: create a fresh certificate when the protected blob is unusable (new account, scope switch,
            // or corruption). A generated identity is always self-signed and durable via the following Save.
        }
        // A new certificate means a new pin and no DeviceId, so IsRegisteredWith is false and the
        // device must register again.
        byte[] newPfx = SecureChannel.CreateIdentityPfx("NorvoRio Remote " + name);
        var cert = X509CertificateLoader.LoadPkcs12(newPfx, null, X509KeyStorageFlags.DefaultKeySet);
        var seed = new Stored(ProtectedData.Protect(newPfx, Entropy, scope.Protection), null, null, null);
        var id = new Identity(scope, name, seed, cert);
        id.Save();
        return id;
    }

    /// <summary>Attach server-issued device identity and the server session ticket verifier, then persist.</summary>
    public void SetRegistration(string deviceId, string ticketKeyPem, string serverUrl)
    {
        // `with` keeps ProtectedPfx; only the registration fields change.
        _data = _data with { DeviceId = deviceId, ServerTicketKeyPem = ticketKeyPem, ServerUrl = serverUrl };
        Save();
    }

    /// <summary>True when this identity is registered with the given server.</summary>
    public bool IsRegisteredWith(string serverUrl)
        => _data.DeviceId is not null && _data.ServerUrl == serverUrl;

    /// <summary>The server session-ticket verifier key, imported from the stored PEM.</summary>
    public ECDsa ServerTicketKey()
    {
        // The caller owns the returned key and should dispose it.
        var key = ECDsa.Create();
        key.ImportFromPem(_data.ServerTicketKeyPem ?? throw new InvalidOperationException("Pajisja s'është regjistruar."));
        return key;
    }

    /// <summary>Signs a message with the device certificate's private key (SHA-256).</summary>
    public byte[] Sign(string message)
    {
        using var key = Certificate.GetECDsaPrivateKey()!;
        // Encoding.ASCII turns non-ASCII characters into '?', so the verifier must encode the
        // message the same way.
        return key.SignData(System.Text.Encoding.ASCII.GetBytes(message), HashAlgorithmName.SHA256);
    }

    void Save()
    {
        string path = FileFor(_scope, _name), tmp = path + ".tmp";
        // Writing to .tmp then renaming keeps the old file intact if the write fails midway.
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_data));
        File.Move(tmp, path, overwrite: true);
    }

    public static void Delete(StorageScope scope, string name)
    {
        // Only the identity file is removed; a leftover .tmp stays.
        string path = FileFor(scope, name); if (File.Exists(path)) File.Delete(path);
    }

    sealed record Stored(byte[] ProtectedPfx, string? DeviceId, string? ServerTicketKeyPem, string? ServerUrl);
}
