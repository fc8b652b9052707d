/*
 * Runs real agents from Support.Agent against the server and drives them from a TechnicianClient:
 * registration, enrollment into the technician's organization, revocation, attended sessions
 * opened with the temporary password, refusals and command-line parsing. Agents report through the
 * Revoked and SessionEnded events and ask consent through the PromptUser callback, which the tests
 * replace to approve, refuse or fail if it is ever called. Agent-side state changes after the call
 * that causes them, so the tests wait on ActiveSession or TemporaryPassword with Support.Until
 * instead of asserting at once.
 */
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.Tests;

/// <summary>Agjenti i vërtetë kundër serverit zëvendësues, me TechnicianClient si teknik.</summary>
public class AgentTests
{
    [Fact]
    public async Task Registers_once_and_goes_online()
    {
        var url = await Support.Server();
        var scope = Support.Scope();
        string? id;
        // Disposing the first agent and starting another on the same scope must give the same
        // DeviceId, so registration is stored per scope and reused.
        await using (var agent = await Support.Agent(url, scope)) id = agent.DeviceId;
        Assert.NotNull(id);
        await using var again = await Support.Agent(url, scope);
        Assert.Equal(id, again.DeviceId);
    }

    [Fact]
    public async Task Enroll_unenroll_and_revoke()
    {
        var url = await Support.Server();
        await using var tech = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        Assert.Equal(tech.User!.OrgName, await agent.EnrollAsync(await Support.ActivationCode(tech)));
        Assert.Equal(tech.User.OrgName, agent.OrganizationName);
        Assert.True(agent.UnattendedEnabled);
        // A bad activation code throws with the server's message, and UnenrollAsync below then
        // clears the organization and unattended access.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => agent.EnrollAsync("GABIM"));
        Assert.Equal("Kodi është i pavlefshëm ose ka skaduar.", wrong.Message);
        await agent.UnenrollAsync();
        Assert.Null(agent.OrganizationName);
        Assert.False(agent.UnattendedEnabled);

        await agent.EnrollAsync(await Support.ActivationCode(tech));
        string? revoked = null;
        agent.Revoked += r => revoked = r;
        // A null code asks for unattended access, which enrollment allows; the session must be
        // live on the agent before the revoke so there is a connection to cut.
        var open = await tech.ConnectAsync(agent.DeviceId!, null, false, null, default);
        await Support.Until(() => agent.ActiveSession != null);
        await tech.SendJsonAsync(HttpMethod.Post, $"/api/devices/{agent.DeviceId}/revoke", null);
        // Revoking the device must end the technician's connection within ten seconds, raise
        // Revoked on the agent and then clear its ActiveSession.
        await open.Connection.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(revoked);
        await Support.Until(() => agent.ActiveSession == null);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Support_session_carries_a_file_and_ends(bool forceRelay)
    {
        var url = await Support.Server();
        await using var tech = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        SessionTicket? asked = null;
        // Approves the consent prompt by granting every permission the ticket requests, and keeps
        // the ticket to check which technician asked.
        agent.PromptUser = (t, _) => { asked = t; return Task.FromResult<string[]?>(t.Permissions); };
        var ended = new TaskCompletionSource<string?>();
        agent.SessionEnded += (_, reason) => ended.TrySetResult(reason);
        var code = agent.TemporaryPassword;

        // With forceRelay the link must go through the relay; without it this setup must end on
        // the direct path.
        var open = await tech.ConnectAsync(agent.DeviceId!, code, forceRelay, null, default);
        Assert.Equal(forceRelay ? "relay" : "direct", open.Transport);
        // A second connect while the first session is live is refused as busy; the fifteen-second
        // bound stops a refusal that never comes from stalling the test.
        var busy = await Assert.ThrowsAsync<ViewerAuthException>(
            () => tech.ConnectAsync(agent.DeviceId!, code, forceRelay, null, default).WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.Equal("Një sesion tjetër është aktiv në këtë kompjuter.", busy.Message);
        Assert.Equal(tech.User!.Id, asked!.TechnicianId);
        var name = Guid.NewGuid() + ".txt";
        var file = Path.Combine(Support.Temp(), name);
        File.WriteAllText(file, "të dhëna");
        // The technician side builds its own FileTransfers on the connection's mux, allowed only
        // while the agent's grant includes files, and routes data-channel messages into it.
        var files = new FileTransfers(open.Connection.Mux, true, () => open.Connection.Granted.Contains("files"), _ => { });
        open.Connection.OnDataChannel = (_, type, data) => files.OnMessageAsync(type, data).AsTask();
        files.SendFiles([file]);
        // The received file is looked for under HOME/Downloads/NorvoRio Connect, so the test needs
        // HOME to be set.
        var landed = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "NorvoRio Connect", name);
        await Support.Until(() => File.Exists(landed));

        await open.Connection.EndAsync("Puna u krye.");
        Assert.Equal("Puna u krye.", await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Ending a session rotates the temporary password, so the old code cannot open another
        // one.
        await Support.Until(() => agent.TemporaryPassword != code);
    }

    [Fact]
    public async Task Wrong_code_and_refusal_fail()
    {
        var url = await Support.Server();
        await using var tech = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        // Returning null from the prompt counts as refusal: the wrong code is rejected with its
        // own message, while the second agent, given its real code, reaches the prompt and
        // refuses.
        agent.PromptUser = (_, _) => Task.FromResult<string[]?>(null);
        var wrong = await Assert.ThrowsAsync<ViewerAuthException>(() => tech.ConnectAsync(agent.DeviceId!, "GABIM", false, null, default));
        Assert.Equal("Kodi është i gabuar.", wrong.Message);
        await using var other = await Support.Agent(url);
        other.PromptUser = agent.PromptUser;
        var refused = await Assert.ThrowsAsync<ViewerAuthException>(() => tech.ConnectAsync(other.DeviceId!, other.TemporaryPassword, false, null, default));
        Assert.Equal("Përdoruesi e refuzoi lidhjen.", refused.Message);
    }

    [Fact]
    public async Task Unattended_needs_enrollment_and_no_support_declines()
    {
        var url = await Support.Server();
        await using var tech = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        // The prompt throws if called, since neither connect here should ask the user: without
        // enrollment unattended access is refused, and after enrolling it is granted without
        // asking.
        agent.PromptUser = (_, _) => throw new InvalidOperationException("S'duhet pyetur.");
        await Assert.ThrowsAsync<ViewerAuthException>(() => tech.ConnectAsync(agent.DeviceId!, null, false, null, default));
        await agent.EnrollAsync(await Support.ActivationCode(tech));
        var open = await tech.ConnectAsync(agent.DeviceId!, null, false, null, default);
        // Unattended access grants exactly clipboard and files, in this order.
        Assert.Equal(["clipboard", "files"], open.Connection.Granted);
        await open.Connection.EndAsync("Mbaroi.");

        // With support turned off, the agent declines a connect even when given its valid
        // temporary password.
        await using var unattendedOnly = await Support.Agent(url, support: false);
        var declined = await Assert.ThrowsAsync<ViewerAuthException>(
            () => tech.ConnectAsync(unattendedOnly.DeviceId!, unattendedOnly.TemporaryPassword, false, null, default));
        Assert.Equal("Kjo pajisje pranon vetëm qasje pa pranim.", declined.Message);
    }

    [Fact]
    public async Task Reconnect_after_drop_is_not_asked_again()
    {
        var url = await Support.Server();
        await using var tech = await Support.Technician(url);
        await using var agent = await Support.Agent(url);
        var asked = 0;
        agent.PromptUser = (t, _) => { asked++; return Task.FromResult<string[]?>(t.Permissions); };
        // Both connects go over the relay with the same temporary password; disposing the mux
        // drops the link instead of ending the session cleanly.
        var first = await tech.ConnectAsync(agent.DeviceId!, agent.TemporaryPassword, true, null, default);
        await Support.Until(() => agent.ActiveSession != null);
        await first.Connection.Mux.DisposeAsync();
        await Support.Until(() => agent.ActiveSession == null);
        var second = await tech.ConnectAsync(agent.DeviceId!, agent.TemporaryPassword, true, null, default);
        // The reconnect after a drop reuses the earlier consent, so the prompt ran only once.
        Assert.Equal(1, asked);
        await second.Connection.EndAsync("Mbaroi.");
    }

    [Fact]
    public void Args_map_each_option_and_need_a_server()
    {
        // Each option gets a non-default value so every mapping is checked: --relay-tls off,
        // --no-direct and --no-support each turn their flag false.
        var o = AgentArgs.Parse(["--server", "http://127.0.0.1:5080", "--scope", "machine", "--name", "PC-1",
            "--relay-tls", "off", "--no-direct", "--no-support"]);
        Assert.Equal(("http://127.0.0.1:5080", StorageScope.Machine, "PC-1", false, false, false),
            (o.ServerUrl, o.Storage, o.DeviceName, o.RelayTls, o.AllowDirect, o.SupportEnabled));
        try
        {
            // --profile changes the static StorageScope.UserFolderName, so finally restores it and
            // later tests keep the default folder.
            Assert.EndsWith("profili-2", AgentArgs.Parse(["--server", "http://h", "--profile", "profili-2"]).Storage.Folder);
        }
        finally { StorageScope.UserFolderName = "NorvoRio Remote"; }
        // Parsing without --server throws ArgumentException, and so does a --relay-tls value that
        // is not one the parser accepts.
        Assert.Throws<ArgumentException>(() => AgentArgs.Parse(["--name", "PC-1"]));
        Assert.Throws<ArgumentException>(() => AgentArgs.Parse(["--server", "http://h", "--relay-tls", "ndoshta"]));
    }
}
