using System.Security.Cryptography;

namespace NorvoRio.Remote.Client;

/// <summary>Where an <see cref="Identity"/> lives. <see cref="User"/> keeps the identity in the current Windows account's
/// LOCALAPPDATA folder, protected for that user. <see cref="Machine"/> uses a shared CommonApplicationData folder,
/// protected for the local machine.</summary>
public sealed record StorageScope(string Folder, DataProtectionScope Protection)
{
    // Isolated per account: another Windows user has a different %LOCALAPPDATA% even when its root *name* stays equal.
    public static StorageScope User => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), UserFolderName), DataProtectionScope.CurrentUser);
    /// <summary>
    /// The folder name here is fixed, so UserFolderName does not affect Machine. LocalMachine
    /// protection lets any account on this computer unprotect the data, so only the folder's
    /// permissions keep other accounts out.
    /// </summary>
    public static StorageScope Machine => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create), "NorvoRio Remote"), DataProtectionScope.LocalMachine);
    /// <summary>Folder name used by <see cref="User"/>; defaults to "NorvoRio Remote".</summary>
    public static string UserFolderName { get; set; } = "NorvoRio Remote";
}
