/*
 * Console front end for the device agent. It parses the options, exiting with code 2 and the usage
 * text on bad input, then routes the agent's events and callbacks to console output and starts the
 * agent. A single stdin loop serves two roles: while a session prompt is pending, the next line
 * answers it; otherwise the line is read as a command. The shared `answer` field is the hand-off
 * between PromptUser and that loop.
 */
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Security;

// Agjenti i pajisjes: tregon ID-në dhe kodin, pyet para çdo sesioni ndihme, merr komanda nga konsola.
AgentOptions opt;
try { opt = AgentArgs.Parse(args); }
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine(AgentArgs.Usage);
    return 2;
}

// Every later return, including quit, disposes the agent here.
await using var agent = new DeviceAgent(opt);
var shown = "";
TaskCompletionSource<string>? answer = null;

agent.Log = Console.WriteLine;
agent.Changed += () =>
{
    var line = $"ID: {agent.DeviceId ?? "—"} · Kodi: {agent.TemporaryPassword} · Gjendja: {agent.Status}"
        + $" · Organizata: {agent.OrganizationName ?? "—"} · Pa pranim: {(agent.UnattendedEnabled ? "po" : "jo")}";
    // The comparison under the lock keeps an unchanged status line from being printed again.
    lock (agent) { if (line == shown) return; shown = line; }
    Console.WriteLine(line);
};
agent.Notice += m => Console.WriteLine("Njoftim: " + m);
agent.Revoked += reason => Console.WriteLine("Pajisja u hoq nga organizata: " + reason);
agent.SessionStarted += s => Console.WriteLine(
    $"Sesioni nisi me {s.Ticket.TechnicianName} ({agent.ActiveTransport}); lejet: {string.Join(", ", s.Granted)}");
agent.SessionEnded += (_, reason) => Console.WriteLine("Sesioni mbaroi: " + reason);
agent.OnCtrlAltDel = () => Console.WriteLine("Tekniku kërkoi Ctrl+Alt+Del.");
agent.OnRestartRequested = safe => Console.WriteLine(safe ? "Tekniku kërkoi rinisje në mënyrën e sigurt." : "Tekniku kërkoi rinisje.");
agent.PromptUser = async (SessionTicket t, CancellationToken ct) =>
{
    // Completing this TCS from the read loop then does not run the rest of the prompt inline on
    // the console thread.
    var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    answer = tcs;
    Console.WriteLine($"{t.TechnicianName} kërkon të lidhet ({string.Join(", ", t.Permissions)}). Pranon? [po/jo]");
    // On cancellation the field is cleared only if it still holds this prompt, so a newer prompt
    // is not lost. The awaited task then throws to the caller.
    using var _ = ct.Register(() => { tcs.TrySetCanceled(); Interlocked.CompareExchange(ref answer, null, tcs); });
    // "po" or "p", in any case and trimmed, grants every requested permission. Any other answer
    // returns null.
    return (await tcs.Task).Trim().ToLowerInvariant() is "po" or "p" ? t.Permissions : null;
};

await agent.StartAsync();
Console.WriteLine("Komandat: enroll KODI · unenroll · quit");
while (Console.ReadLine() is { } line)
{
    // The atomic Exchange hands each line to at most one pending prompt, and that line is not
    // treated as a command.
    if (Interlocked.Exchange(ref answer, null) is { } pending) { pending.TrySetResult(line); continue; }
    // Splits into at most two parts, so "enroll ABC" gives the code as parts[1]. An empty line
    // yields no parts, which hits case null.
    var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    try
    {
        switch (parts.FirstOrDefault())
        {
            case null: break;
            case "quit": return 0;
            // "enroll" without a code falls through to the help text.
            case "enroll" when parts.Length == 2: Console.WriteLine("U regjistrua në organizatën " + await agent.EnrollAsync(parts[1])); break;
            case "unenroll": await agent.UnenrollAsync(); Console.WriteLine("Pajisja u largua nga organizata."); break;
            default: Console.WriteLine("Komandat: enroll KODI · unenroll · quit"); break;
        }
    }
    catch (Exception ex) { Console.WriteLine("Gabim: " + ex.Message); }
}
// Closing stdin, so that ReadLine returns null, ends the program with code 0.
return 0;
