namespace NorvoRio.Remote.Core.Security;

/// <summary>Numëron kodet e gabuara; pas 5 rresht kërkon kod të ri.</summary>
public sealed class AuthGuard
{
    const int Limit = 5;
    int _failures;

    public static AuthGuard Shared { get; } = new();
    public event Action? RotatePassword;

    public void Failed()
    {
        if (Interlocked.Increment(ref _failures) < Limit) return;
        Interlocked.Exchange(ref _failures, 0);
        RotatePassword?.Invoke();
    }

    public void Succeeded() => Interlocked.Exchange(ref _failures, 0);
}
