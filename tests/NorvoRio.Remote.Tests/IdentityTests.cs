/*
 * Loads a stored identity again from the same scope and checks that the certificate and the
 * registration survive the reload, and that a damaged identity file leads to a new identity with
 * no registration.
 */
using NorvoRio.Remote.Client;

namespace NorvoRio.Remote.Tests;

public class IdentityTests
{
    [Fact]
    public void Reload_keeps_certificate_and_registration()
    {
        var scope = Support.Scope();
        var first = Identity.LoadOrCreate(scope, "device");
        first.SetRegistration("123", "PEM", "http://server");
        var again = Identity.LoadOrCreate(scope, "device");
        Assert.Equal(first.CertHash, again.CertHash);
        Assert.Equal("123", again.DeviceId);
        Assert.True(again.IsRegisteredWith("http://server"));
    }

    [Fact]
    public void Damaged_file_gives_new_identity()
    {
        var scope = Support.Scope();
        var first = Identity.LoadOrCreate(scope, "device");
        var path = Path.Combine(scope.Folder, "device.identity");
        var bytes = File.ReadAllBytes(path);
        // Flipping one byte in the middle of the stored file is enough to make the next load
        // reject it and create a new identity.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(path, bytes);
        var again = Identity.LoadOrCreate(scope, "device");
        Assert.NotEqual(first.CertHash, again.CertHash);
        Assert.Null(again.DeviceId);
    }
}
