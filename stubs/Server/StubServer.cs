// Stand-in for the NorvoRio Remote server and relay: builds the app (HTTP API, hub at /hub, relay listener).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using NorvoRio.Remote.Core.Api;
using OtpNet;

namespace Server;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        int relayPort = 5081;
        string relayHost = "localhost";
        bool requireMfa = false;
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--relay-port" when i + 1 < args.Length: relayPort = int.Parse(args[++i]); break;
                case "--relay-host" when i + 1 < args.Length: relayHost = args[++i]; break;
                case "--require-mfa": requireMfa = true; break;
                default: rest.Add(args[i]); break;
            }

        var builder = WebApplication.CreateBuilder(rest.ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.AspNetCore.SignalR", LogLevel.Critical);
        var s = new Store(requireMfa);
        var relay = new Relay(relayHost, relayPort);
        builder.Services.AddSingleton(s).AddSingleton(relay).AddHostedService(_ => relay).AddSignalR();
        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"Serveri dëgjon në {string.Join(", ", app.Urls)}; relay-i në portën {relay.Port} (si {relayHost}:{relay.Port})"));

        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments("/hub"))
                lock (s.Gate)
                    if (s.Find(s.DeviceTokens, Bearer(c, true), s.Devices) == null && s.Find(s.AccessTokens, Bearer(c, true), s.Users) == null)
                    {
                        c.Response.StatusCode = 401;
                        return;
                    }
            await next();
        });
        app.MapHub<ServerHub>("/hub");
        MapDevices(app, s);
        MapAccounts(app, s);
        return app;
    }

    public static string? Bearer(HttpContext c, bool allowQuery = false)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return h[7..].Trim();
        return allowQuery ? c.Request.Query["access_token"].FirstOrDefault() : null;
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static IResult Fail(string message) => Results.Ok(new LoginResponse("error", null, null, null, null, message, null));
    static IResult Verify(string signupToken) => Results.Ok(new LoginResponse("verify", null, null, null, null, null, signupToken));

    static bool Signed(X509Certificate2 cert, string message, byte[]? signature)
    {
        using var key = cert.GetECDsaPublicKey();
        return key != null && signature != null && key.VerifyData(Encoding.ASCII.GetBytes(message), signature, HashAlgorithmName.SHA256);
    }

    static void MapDevices(WebApplication app, Store s)
    {
        Device? DeviceOf(HttpContext c) => s.Find(s.DeviceTokens, Bearer(c), s.Devices);
        User? UserOf(HttpContext c) => s.Find(s.AccessTokens, Bearer(c), s.Users);

        app.MapGet("/api/devices/challenge", () => { lock (s.Gate) return new DeviceChallenge(s.NewNonce()); });

        app.MapPost("/api/devices/register", (DeviceRegisterRequest r) =>
        {
            X509Certificate2 cert;
            try { cert = X509CertificateLoader.LoadCertificate(r.Certificate); }
            catch (Exception) { return Error(400, "Certifikata s'është e vlefshme."); }
            lock (s.Gate)
            {
                if (!s.TakeNonce(r.Nonce) || !Signed(cert, "PDR-REGISTER|" + r.Nonce, r.Signature))
                    return Error(400, "Nënshkrimi s'është i vlefshëm.");
                string id;
                do id = Store.NewCode(9); while (s.Devices.ContainsKey(id));
                s.Devices[id] = new Device { Id = id, Name = r.Name ?? id, Cert = cert };
                return Results.Ok(new DeviceRegisterResponse(id, s.TicketKey.ExportSubjectPublicKeyInfoPem()));
            }
        });

        app.MapPost("/api/devices/token", (DeviceTokenRequest r) =>
        {
            lock (s.Gate)
            {
                if (r.DeviceId == null || !s.Devices.TryGetValue(r.DeviceId, out var d)
                    || !s.TakeNonce(r.Nonce) || !Signed(d.Cert, $"PDR-TOKEN|{d.Id}|{r.Nonce}", r.Signature))
                    return Results.Unauthorized();
                if (!string.IsNullOrWhiteSpace(r.Name)) d.Name = r.Name;
                var g = s.Issue(s.DeviceTokens, d.Id, TimeSpan.FromHours(1));
                return Results.Ok(new DeviceTokenResponse(g.Token, g.Expires.ToUnixTimeSeconds(), d.Unattended, s.OrgName(d.OrgId)));
            }
        });

        app.MapPost("/api/devices/enroll", (EnrollRequest r, HttpContext c) =>
        {
            lock (s.Gate)
            {
                if (DeviceOf(c) is not { } d) return Results.Unauthorized();
                if (!s.Codes.Remove(r.Code?.Trim().ToUpperInvariant() ?? "", out var a) || a.Expires < Store.Now)
                    return Error(400, "Kodi është i pavlefshëm ose ka skaduar.");
                (d.OrgId, d.Unattended) = (a.OrgId, true);
                return Results.Ok(new EnrollResponse(s.Orgs[a.OrgId]));
            }
        });

        app.MapPost("/api/devices/unenroll", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                if (DeviceOf(c) is not { } d) return Results.Unauthorized();
                (d.OrgId, d.Unattended) = (null, false);
                return Results.Ok();
            }
        });

        app.MapGet("/api/devices", (HttpContext c) =>
        {
            lock (s.Gate)
                return UserOf(c) is { } u
                    ? Results.Ok(s.Devices.Values.Where(d => d.OrgId == u.OrgId)
                        .Select(d => new { id = d.Id, name = d.Name, online = s.Online.ContainsKey(d.Id) }).ToList())
                    : Results.Unauthorized();
        });

        app.MapPost("/api/org/codes", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                if (UserOf(c) is not { } u) return Results.Unauthorized();
                string code;
                do code = Store.NewCode(8, "ABCDEFGHJKMNPQRSTUVWXYZ23456789"); while (s.Codes.ContainsKey(code));
                var a = s.Codes[code] = new Activation(u.OrgId, Store.Now.AddHours(24));
                return Results.Ok(new { code, expiresAt = a.Expires.ToUnixTimeSeconds() });
            }
        });

        app.MapPost("/api/devices/{id}/revoke", async (string id, HttpContext c, IHubContext<ServerHub> hub) =>
        {
            string? conn;
            string reason;
            lock (s.Gate)
            {
                if (UserOf(c) is not { } u) return Results.Unauthorized();
                if (!s.Devices.TryGetValue(id, out var d) || d.OrgId != u.OrgId) return Error(404, "Pajisja s'u gjet në organizatën tënde.");
                reason = $"Pajisja u largua nga organizata «{s.Orgs[u.OrgId]}» nga administratori.";
                (d.OrgId, d.Unattended) = (null, false);
                s.Online.TryGetValue(id, out conn);
            }
            if (conn != null) await hub.Clients.Client(conn).SendAsync("Revoked", reason);
            return Results.Ok();
        });
    }

    static void MapAccounts(WebApplication app, Store s)
    {
        app.MapPost("/api/auth/register/start", (RegisterRequest r) =>
        {
            var email = r.Email?.Trim() ?? "";
            if (email == "" || string.IsNullOrEmpty(r.Password)) return Error(400, "Plotëso email-in dhe fjalëkalimin.");
            var (salt, hash) = Store.HashPassword(r.Password);
            lock (s.Gate)
            {
                if (s.UserByEmail(email) != null) return Error(400, "Ky email është i zënë.");
                var token = Store.NewToken();
                var su = s.Signups[token] = new Signup
                {
                    Email = email, Name = r.Name ?? email, Organization = r.Organization ?? email, Code = Store.NewCode(6), Salt = salt, Hash = hash,
                };
                Console.WriteLine($"Kodi i verifikimit për {email}: {su.Code}");
                return Verify(token);
            }
        });

        app.MapPost("/api/auth/register/verify", (RegisterVerifyRequest r) =>
        {
            lock (s.Gate)
            {
                if (r.SignupToken == null || !s.Signups.TryGetValue(r.SignupToken, out var su)) return Fail("Regjistrimi ka skaduar. Fillo përsëri.");
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(su.Code), Encoding.UTF8.GetBytes(r.Code?.Trim() ?? "")))
                    return Fail("Kodi i verifikimit është i gabuar.");
                s.Signups.Remove(r.SignupToken);
                if (s.UserByEmail(su.Email) != null) return Fail("Ky email është i zënë.");
                var orgId = Guid.NewGuid().ToString("N");
                s.Orgs[orgId] = su.Organization;
                var u = new User { Id = Guid.NewGuid().ToString("N"), Email = su.Email, Name = su.Name, OrgId = orgId, Role = "admin", Salt = su.Salt, Hash = su.Hash };
                s.Users[u.Id] = u;
                return Results.Ok(s.Tokens(u));
            }
        });

        app.MapPost("/api/auth/register/resend", (RegisterResendRequest r) =>
        {
            lock (s.Gate)
            {
                if (r.SignupToken == null || !s.Signups.TryGetValue(r.SignupToken, out var su)) return Fail("Regjistrimi ka skaduar. Fillo përsëri.");
                su.Code = Store.NewCode(6);
                Console.WriteLine($"Kodi i verifikimit për {su.Email}: {su.Code}");
                return Verify(r.SignupToken);
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest r) =>
        {
            var email = r.Email?.Trim() ?? "";
            var key = email.ToLowerInvariant();
            lock (s.Gate)
            {
                if (!s.Failures.TryGetValue(key, out var fails)) s.Failures[key] = fails = [];
                fails.RemoveAll(t => t < Store.Now.AddMinutes(-1));
                if (fails.Count >= 5) return Results.StatusCode(429);
                if (s.UserByEmail(email) is not { } u || !Store.CheckPassword(u, r.Password ?? ""))
                {
                    fails.Add(Store.Now);
                    return Fail("Email-i ose fjalëkalimi është i gabuar.");
                }
                s.Failures.Remove(key);
                if (u.MfaSecret == null && !s.RequireMfa) return Results.Ok(s.Tokens(u));
                var mfa = s.Issue(s.MfaTokens, u.Id, TimeSpan.FromMinutes(5)).Token;
                return Results.Ok(new LoginResponse(u.MfaSecret != null ? "mfa" : "mfa_setup", null, null, null, mfa, null, null));
            }
        });

        app.MapPost("/api/auth/mfa/setup", (MfaVerifyRequest r) =>
        {
            lock (s.Gate)
            {
                if (s.Find(s.MfaTokens, r.MfaToken, s.Users) is not { } u) return Results.Unauthorized();
                if (u.MfaSecret != null) return Error(400, "Vërtetimi me dy hapa është aktiv tashmë.");
                var secret = u.PendingSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                return Results.Ok(new MfaSetupResponse(secret, $"otpauth://totp/NorvoRio%20Remote:{u.Email}?secret={secret}&issuer=NorvoRio%20Remote"));
            }
        });

        app.MapPost("/api/auth/mfa/verify", (MfaVerifyRequest r) =>
        {
            lock (s.Gate)
            {
                if (s.Find(s.MfaTokens, r.MfaToken, s.Users) is not { } u) return Fail("Hyrja ka skaduar. Hyr përsëri.");
                var secret = u.MfaSecret ?? u.PendingSecret;
                if (secret == null || !new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(r.Code?.Trim() ?? "", out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                    return Fail("Kodi i verifikimit është i gabuar.");
                (u.MfaSecret, u.PendingSecret) = (secret, null);
                s.MfaTokens.Remove(r.MfaToken);
                return Results.Ok(s.Tokens(u));
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
        {
            lock (s.Gate)
            {
                if (s.Find(s.RefreshTokens, r.RefreshToken, s.Users) is not { } u) return Results.Unauthorized();
                s.RefreshTokens.Remove(r.RefreshToken);
                return Results.Ok(s.Tokens(u));
            }
        });

        app.MapPost("/api/auth/logout", (RefreshRequest r) =>
        {
            lock (s.Gate) s.RefreshTokens.Remove(r.RefreshToken ?? "");
            return Results.Ok();
        });

        app.MapPost("/api/auth/password", (ChangePasswordRequest r, HttpContext c) =>
        {
            lock (s.Gate)
            {
                if (s.Find(s.AccessTokens, Bearer(c), s.Users) is not { } u) return Results.Unauthorized();
                if (!Store.CheckPassword(u, r.Current ?? "")) return Error(400, "Fjalëkalimi aktual është i gabuar.");
                if (string.IsNullOrEmpty(r.Next)) return Error(400, "Fjalëkalimi i ri s'mund të jetë bosh.");
                (u.Salt, u.Hash) = Store.HashPassword(r.Next);
                s.RevokeUser(u.Id);
                return Results.Ok(s.Tokens(u));
            }
        });
    }
}
