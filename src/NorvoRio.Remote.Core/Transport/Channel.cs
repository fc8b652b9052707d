namespace NorvoRio.Remote.Core.Transport;

public enum Channel : byte { Control = 0, Clipboard = 5, Files = 6 }

/// <summary>Radha e dërgimit, më e larta e para.</summary>
public enum SendPriority { Control, Realtime, Normal, PerStream }
