using System.Security.Cryptography;
using drariZa;
using Xunit;

namespace drariZa.Tests.Access;

public sealed class WindowsAccessIdentityTests
{
    internal static byte[] Flip(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();

    internal static WindowsAccessIdentity Open(string path) => WindowsAccessIdentity.OpenOrCreate(path, Flip, Flip);

    internal static bool Verifies(WindowsAccessIdentity identity, byte[] data, byte[] signature)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.Descriptor.KeyMaterial.PublicKeyBase64), out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    [Fact]
    public void ReopenedIdentityKeepsItsIdAndKey()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "access-identity.bin");
        var first = Open(path);
        var again = Open(path);

        Assert.Equal(first.Descriptor.AccessInstallationId, again.Descriptor.AccessInstallationId);
        Assert.Equal(first.Descriptor.KeyMaterial.PublicKeyBase64, again.Descriptor.KeyMaterial.PublicKeyBase64);
        Assert.Equal(1, again.Descriptor.KeyMaterial.KeyEpoch);
        var data = "payload"u8.ToArray();
        var signature = again.Sign(data);
        Assert.Equal(64, signature.Length);
        Assert.True(Verifies(first, data, signature));

        // A file the protection cannot open is refused, never silently replaced.
        Assert.Throws<InvalidDataException>(() => WindowsAccessIdentity.OpenOrCreate(path, Flip, _ => throw new CryptographicException()));
        Assert.Equal(first.Descriptor.AccessInstallationId, Open(path).Descriptor.AccessInstallationId);
    }
}
