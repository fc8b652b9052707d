/*
 * Records for the JSON messages between clients and the server. They cover device registration and
 * tokens, enrollment, session setup and reports, and user login, registration, MFA and refresh.
 * They are positional records, so the JSON property names come from the parameter names.
 * LoginResponse.Status decides the console's flow: "verify" leads to code entry with SignupToken,
 * "mfa" and "mfa_setup" lead to code entry with MfaToken, and "ok" carries User. When the status
 * is not "ok", Error (or the status itself) is what the console prints.
 */
namespace NorvoRio.Remote.Core.Api;

// Mesazhet e API-së dhe të hub-it (JSON, web defaults).
public sealed record DeviceChallenge(string Nonce);
public sealed record DeviceRegisterRequest(byte[] Certificate, string Name, string Os, string AppVersion, string Nonce, byte[] Signature);
public sealed record DeviceRegisterResponse(string DeviceId, string ServerTicketKeyPem);
public sealed record DeviceTokenRequest(string DeviceId, string Nonce, byte[] Signature, string Name, string AppVersion);
public sealed record DeviceTokenResponse(string Token, long ExpiresAt, bool UnattendedEnabled, string? OrgName);
public sealed record EnrollRequest(string Code);
public sealed record EnrollResponse(string OrgName);
public sealed record IncomingSession(string SessionId, string Mode, string RelayHost, int RelayPort, string HostRelayToken);
public sealed record SessionReady(string SessionId, string[] Candidates);
public sealed record SessionStartedReport(string SessionId, string Transport);
public sealed record SessionEndedReport(string SessionId, string Reason, long BytesSent, long BytesReceived);

/// <summary>Status: "ok", "error", "verify" (kodi u dërgua), "mfa", "mfa_setup".</summary>
public sealed record LoginResponse(string Status, string? AccessToken, string? RefreshToken, UserInfo? User, string? MfaToken, string? Error, string? SignupToken);
public sealed record LoginRequest(string Email, string Password);
public sealed record UserInfo(string Id, string Email, string Name, string OrgName, string Role);
public sealed record RegisterRequest(string Email, string Name, string Organization, string Password);
public sealed record RegisterVerifyRequest(string SignupToken, string Code);
public sealed record RegisterResendRequest(string SignupToken);
public sealed record ChangePasswordRequest(string Current, string Next);
public sealed record MfaVerifyRequest(string MfaToken, string Code);
/// <summary>
/// The console shows both values so the user can add the secret to an authenticator app.
/// </summary>
public sealed record MfaSetupResponse(string Secret, string OtpauthUri);
public sealed record RefreshRequest(string RefreshToken);
public sealed record SessionOffer(string SessionId, string Mode, string DeviceName, string[] Candidates, string RelayHost, int RelayPort,
    string ViewerRelayToken, string HostCertHash, string Ticket);
public sealed record SessionFailed(string SessionId, string Reason);
