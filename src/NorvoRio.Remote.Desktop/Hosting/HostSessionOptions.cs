/*
 * Holds the settings HostSession reads while accepting and afterwards. These are the TLS identity,
 * the device id and server key for checking tickets, the password source for support mode, an
 * optional confirmation step, and callbacks for viewer control messages.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Desktop.Hosting;

public sealed class HostSessionOptions
{
    public required X509Certificate2 Identity { get; init; }
    public required string? DeviceId { get; init; }
    /// <summary>Çelësi publik i serverit që nënshkruan biletat.</summary>
    public required ECDsa ServerKey { get; init; }
    /// <summary>
    /// A function, read on each support-mode attempt, so the current code is used without
    /// rebuilding options.
    /// </summary>
    public required Func<string> CurrentPassword { get; init; }
    /// <summary>Vendos lejet e sesionit të ndihmës; null = refuzuar.</summary>
    public Func<SessionTicket, CancellationToken, Task<string[]?>>? ConfirmIncoming { get; init; }
    public bool UnattendedEnabled { get; init; }
    /// <summary>
    /// Sent to the viewer in the handshake reply.
    /// </summary>
    public bool CanSendCtrlAltDel { get; init; }
    /// <summary>
    /// Added to local UTC time before ticket expiry is checked.
    /// </summary>
    public TimeSpan ServerClockOffset { get; init; }
    public Action? OnCtrlAltDel { get; init; }
    public Action<bool>? OnRestartRequested { get; init; }
    public Action<string>? Log { get; init; }
}
