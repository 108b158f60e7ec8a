using MuGuard.Core.Signing;
namespace MuGuard.Core.Tests;
public class ProbeTests
{
    [Fact]
    public void Signs()
    {
        var pair = SigningKeyPair.Generate();
        var sig = ManifestSignature.Sign(new byte[] { 1, 2 }, pair.PrivateKeyPem);
        Assert.True(ManifestSignature.Verify(new byte[] { 1, 2 }, sig, pair.PublicKeyBase64));
    }
}
