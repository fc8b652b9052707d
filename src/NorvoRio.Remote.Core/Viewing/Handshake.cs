/*
 * The session handshake's JSON messages, exchanged once after TLS, and the exception raised when
 * the device refuses.
 */
namespace NorvoRio.Remote.Core.Viewing;

/// <summary>Teknik → pajisje.</summary>
public sealed record HandshakeRequest(string Ticket, string? Password);
/// <summary>Pajisje → teknik.</summary>
public sealed record HandshakeReply(string? Error, string[] Granted, string ClipboardMode, bool CanSendCtrlAltDel);

public sealed class ViewerAuthException(string message) : Exception(message);
