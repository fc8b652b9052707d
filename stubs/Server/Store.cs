// Stand-in for the NorvoRio Remote server and relay: the in-memory state, guarded by one lock.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Security;

namespace Server;

public sealed record Grant(string Token, string Id, DateTimeOffset Expires);
public sealed record Activation(string OrgId, DateTimeOffset Expires);
public sealed record Session(string Id, string DeviceId, string Mode, string UserId, string TechConnection,
    string ViewerCertHash, string HostToken, string ViewerToken);

public sealed class User
{
    public required string Id, Email, Name, OrgId, Role;
    public required byte[] Salt, Hash;
    public string? MfaSecret, PendingSecret;
}

public sealed class Device
{
    public required string Id, Name;
    public required X509Certificate2 Cert;
    public string? OrgId;
    public bool Unattended;
}

public sealed class Signup
{
    public required string Email, Name, Organization, Code;
    public required byte[] Salt, Hash;
}

// Members other than the static ones expect Gate to be held.
public sealed class Store(bool requireMfa)
{
    public readonly Lock Gate = new();
    public readonly bool RequireMfa = requireMfa;
    public readonly ECDsa TicketKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly Dictionary<string, DateTimeOffset> Nonces = [];
    public readonly Dictionary<string, Device> Devices = [];
    public readonly Dictionary<string, string> Orgs = [], Online = [];
    public readonly Dictionary<string, User> Users = [];
    public readonly Dictionary<string, Signup> Signups = [];
    public readonly Dictionary<string, Activation> Codes = [];
    public readonly Dictionary<string, List<DateTimeOffset>> Failures = [];
    public readonly Dictionary<string, Grant> DeviceTokens = [], AccessTokens = [], RefreshTokens = [], MfaTokens = [];
    public readonly Dictionary<string, Session> Sessions = [];

    public static DateTimeOffset Now => DateTimeOffset.UtcNow;
    public static string NewToken() => SessionTicket.B64(RandomNumberGenerator.GetBytes(32));
    public static string NewCode(int n, string chars = "0123456789") =>
        string.Concat(Enumerable.Range(0, n).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]));

    public static (byte[] Salt, byte[] Hash) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (salt, Pbkdf2(password, salt));
    }

    public static bool CheckPassword(User u, string password) => CryptographicOperations.FixedTimeEquals(Pbkdf2(password, u.Salt), u.Hash);

    static byte[] Pbkdf2(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public string NewNonce()
    {
        foreach (var old in Nonces.Where(n => n.Value < Now).Select(n => n.Key).ToList()) Nonces.Remove(old);
        var nonce = NewToken();
        Nonces[nonce] = Now.AddMinutes(5);
        return nonce;
    }

    public bool TakeNonce(string? nonce) => nonce != null && Nonces.Remove(nonce, out var until) && until > Now;

    public Grant Issue(Dictionary<string, Grant> map, string id, TimeSpan life)
    {
        var g = new Grant(NewToken(), id, Now + life);
        return map[g.Token] = g;
    }

    public T? Find<T>(Dictionary<string, Grant> map, string? token, Dictionary<string, T> of) where T : class =>
        token != null && map.TryGetValue(token, out var g) && g.Expires > Now && of.TryGetValue(g.Id, out var v) ? v : null;

    public User? UserByEmail(string email) => Users.Values.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));

    public string? OrgName(string? orgId) => orgId != null && Orgs.TryGetValue(orgId, out var name) ? name : null;

    public LoginResponse Tokens(User u) => new("ok", Issue(AccessTokens, u.Id, TimeSpan.FromMinutes(15)).Token,
        Issue(RefreshTokens, u.Id, TimeSpan.FromDays(30)).Token, new UserInfo(u.Id, u.Email, u.Name, Orgs[u.OrgId], u.Role), null, null, null);

    public void RevokeUser(string userId)
    {
        foreach (var map in new[] { AccessTokens, RefreshTokens, MfaTokens })
            foreach (var t in map.Values.Where(g => g.Id == userId).Select(g => g.Token).ToList()) map.Remove(t);
    }
}
