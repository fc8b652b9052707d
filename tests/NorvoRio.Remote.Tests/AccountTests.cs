/*
 * Drives TechnicianClient against a server from Support through sign-up with an emailed code,
 * login throttling, TOTP enrollment when the server demands MFA, session resume, password change,
 * logout and device listing. Each test uses its own server URL and a fresh email, and some also
 * share a storage scope between two clients so the second can resume the first one's saved
 * session. Statuses such as "verify", "mfa_setup", "ok" and "error" and the server's error
 * messages are compared word for word, so changing the server's wording breaks these tests.
 */
using System.Text.Json;
using NorvoRio.Remote.Client;
using OtpNet;

namespace NorvoRio.Remote.Tests;

/// <summary>TechnicianClient kundër serverit zëvendësues.</summary>
public class AccountTests
{
    [Fact]
    public async Task Register_verifies_with_the_printed_code()
    {
        var url = await Support.Server();
        await using var t = new TechnicianClient(url, Support.Scope());
        var email = Support.Email();
        var start = await t.RegisterAsync(email, "Arta", "Firma", "sekret123");
        Assert.Equal("verify", start.Status);
        // Picks a code that cannot match the real one: if the issued code happens to be 000000 the
        // test sends 111111 instead, so the failing verify never succeeds by chance.
        var wrong = Support.CodeFor(email) == "000000" ? "111111" : "000000";
        Assert.Equal("error", (await t.RegisterVerifyAsync(start.SignupToken!, wrong)).Status);
        // The same signup token stays usable after a resend, and the final verify must succeed
        // with it.
        Assert.Equal("verify", (await t.RegisterResendAsync(start.SignupToken!)).Status);
        Assert.Equal("ok", (await t.RegisterVerifyAsync(start.SignupToken!, Support.CodeFor(email))).Status);
        Assert.Equal(email, t.User!.Email);
    }

    [Fact]
    public async Task Wrong_password_and_the_sixth_failure()
    {
        var url = await Support.Server();
        var email = Support.Email();
        await using var t = await Support.Technician(url, email);
        // Five wrong passwords each give a plain error; only the sixth returns the rate-limit
        // message, so the lockout starts at the sixth failure.
        for (var i = 0; i < 5; i++) Assert.Equal("error", (await t.LoginAsync(email, "gabim")).Status);
        Assert.Equal("Shumë prova. Prit një minutë.", (await t.LoginAsync(email, "gabim")).Error);
    }

    [Fact]
    public async Task Mfa_setup_then_totp_signs_in()
    {
        // A separate server started with --require-mfa; the account is created and its first
        // client disposed, so the next login has to meet the MFA setup step.
        var url = await Support.StartServer("--require-mfa");
        var email = Support.Email();
        await (await Support.Technician(url, email)).DisposeAsync();
        await using var t = new TechnicianClient(url, Support.Scope());
        var login = await t.LoginAsync(email, "sekret123");
        Assert.Equal("mfa_setup", login.Status);
        var setup = await t.MfaSetupAsync(login.MfaToken!);
        // The setup secret is Base32; OtpNet decodes it and computes the current code with its
        // default TOTP settings, as an authenticator app would.
        var code = new Totp(Base32Encoding.ToBytes(setup!.Secret)).ComputeTotp();
        Assert.Equal("ok", (await t.MfaVerifyAsync(login.MfaToken!, code)).Status);
        Assert.Equal(email, t.User!.Email);
    }

    [Fact]
    public async Task Resume_password_change_and_logout()
    {
        var url = await Support.Server();
        var (email, scope) = (Support.Email(), Support.Scope());
        // Creating and disposing a client on the same scope leaves its saved session behind, which
        // TryResumeAsync below picks up without a password.
        await (await Support.Technician(url, email, scope)).DisposeAsync();
        await using var t = new TechnicianClient(url, scope);
        Assert.True(await t.TryResumeAsync());
        Assert.Equal(email, t.User!.Email);
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => t.ChangePasswordAsync("gabim", "iri456"));
        Assert.Equal("Fjalëkalimi aktual është i gabuar.", wrong.Message);
        await t.ChangePasswordAsync("sekret123", "iri456");
        Assert.Equal("ok", (await t.LoginAsync(email, "iri456")).Status);
        // After logout, a new client on the same scope must fail to resume, so logout has to
        // invalidate the stored session and not just the in-memory one.
        await t.LogoutAsync();
        await using var after = new TechnicianClient(url, scope);
        Assert.False(await after.TryResumeAsync());
    }

    [Fact]
    public async Task Devices_list_the_enrolled_agent_and_errors_surface()
    {
        var url = await Support.Server();
        await using var t = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        await agent.EnrollAsync(await Support.ActivationCode(t));
        var devices = await t.GetAsync<JsonElement>("/api/devices");
        Assert.Contains(devices.EnumerateArray(), d => d.GetProperty("id").GetString() == agent.DeviceId && d.GetProperty("online").GetBoolean());
        // An id outside the technician's organization makes the server refuse, and the client
        // surfaces that as InvalidOperationException carrying the server's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => t.SendJsonAsync(HttpMethod.Post, "/api/devices/000/revoke", null));
        Assert.Equal("Pajisja s'u gjet në organizatën tënde.", error.Message);
    }
}
