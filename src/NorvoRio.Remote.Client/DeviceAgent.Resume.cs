using NorvoRio.Remote.Core.Security;

namespace NorvoRio.Remote.Client;

public sealed partial class DeviceAgent
{
    /// <summary>Brenda afatit të rikthimit, i njëjti teknik me të njëjtën certifikatë merr lejet e ruajtura pa pyetur
    /// (leja përdoret një herë); përndryshe pyetet përdoruesi.</summary>
    Task<string[]?> ConfirmOrResume(SessionTicket ticket, CancellationToken ct)
    {
        if (_resume is { } r && r.TechnicianId == ticket.TechnicianId && r.ViewerCertHash == ticket.ViewerCertHash
            && DateTime.UtcNow < r.Until && Interlocked.CompareExchange(ref _resume, null, r) == r)
        {
            _resumeExpiry?.Dispose();
            Log?.Invoke($"{ticket.TechnicianName} u rikthye në sesion.");
            return Task.FromResult<string[]?>(r.Granted);
        }
        return PromptUser!(ticket, ct);
    }
}
