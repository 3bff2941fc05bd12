/*
 * These tests call the pairing building blocks directly, with no host: the device registry, the
 * attempt limiter, invitations, the TLS identity and the check for who may manage the bridge. Each
 * test works in its own temporary folder, which Dispose deletes. The clocks are passed in as
 * values or lambdas, so expiry and renewal are tested without waiting.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace PASketchRhino.Tests;

/// <summary>The rules the pairing jobs rest on.</summary>
public sealed class RuleTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    string Registry => Path.Combine(folder, "RhinoPairedDevices.json");
    /// <summary>
    /// 32 random bytes give a token of 64 uppercase hex characters.
    /// </summary>
    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    [Fact]
    public void TheRegistryRefusesFilesBreakingItsRulesAndCapsItsLists()
    {
        // 33 device tokens exceed the cap of 32, so loading the file throws.
        File.WriteAllText(Registry, JsonSerializer.Serialize(new { MasterToken = Token(), DeviceTokens = Enumerable.Range(0, 33).Select(_ => Token()), SecureDevices = Array.Empty<object>() }));
        Assert.Throws<InvalidOperationException>(() => new PairingRegistry(folder));
        // A secure device whose ID is not a GUID is refused in the same way.
        File.WriteAllText(Registry, JsonSerializer.Serialize(new { MasterToken = Token(), DeviceTokens = Array.Empty<string>(), SecureDevices = new[] { new { ID = "not a guid", Token = Token() } } }));
        Assert.Throws<InvalidOperationException>(() => new PairingRegistry(folder));

        File.Delete(Registry);
        var registry = new PairingRegistry(folder);
        // 32 devices of each kind fill both lists, and the 33rd of either kind throws.
        for (int i = 0; i < 32; i++) { registry.RegisterDevice(); registry.RegisterSecureDevice("iPad " + i); }
        Assert.Throws<InvalidOperationException>(() => registry.RegisterDevice());
        Assert.Throws<InvalidOperationException>(() => registry.RegisterSecureDevice("one too many"));
    }

    [Fact]
    public void TheOlderConfigTokenIsTakenOverAsMaster()
    {
        string legacy = Token();
        File.WriteAllText(Path.Combine(folder, "RhinoConnection.json"), JsonSerializer.Serialize(new { token = legacy }));
        // With no registry file, the token from the older RhinoConnection.json becomes the master
        // token.
        Assert.Equal(legacy, new PairingRegistry(folder).MasterToken);
        File.Delete(Registry);
        // The token "bad" breaks the token rules, so taking it over fails.
        File.WriteAllText(Path.Combine(folder, "RhinoConnection.json"), """{"token":"bad"}""");
        Assert.Throws<InvalidOperationException>(() => new PairingRegistry(folder));
    }

    [Fact]
    public void RevokeRemovesOnlyThatDeviceAndIsSaved()
    {
        var registry = new PairingRegistry(folder);
        string first = registry.RegisterSecureDevice("First"), second = registry.RegisterSecureDevice("Second");
        // Devices lists in registration order, so index 0 is "First", and the fresh instance below
        // shows that the revocation was written to disk.
        registry.Revoke(JsonSerializer.SerializeToElement(registry.Devices()[0]).GetProperty("id").GetString()!);
        var reloaded = new PairingRegistry(folder);
        Assert.False(reloaded.AcceptsSecure(first));
        Assert.True(reloaded.AcceptsSecure(second));
    }

    [Fact]
    public void TheAttemptLimiterAllowsFiveTriesAMinuteForEachPeer()
    {
        var limiter = new PairAttemptLimiter();
        var now = DateTime.UtcNow;
        for (int i = 0; i < 5; i++) Assert.True(limiter.Allow(IPAddress.Loopback, now));
        // Five tries at one instant are allowed, and a sixth 59 seconds later is refused.
        Assert.False(limiter.Allow(IPAddress.Loopback, now.AddSeconds(59)));
        // The IPv6 loopback address is counted apart from IPv4 loopback.
        Assert.True(limiter.Allow(IPAddress.IPv6Loopback, now));
        // A full minute after the first tries, the count starts over.
        Assert.True(limiter.Allow(IPAddress.Loopback, now.AddMinutes(1)));
    }

    [Fact]
    public void AnInvitationExpiresByItsClockRegistersOnceAndEndsOnClose()
    {
        using var identity = new SecureIdentity(folder);
        var now = DateTimeOffset.UtcNow;
        // The lambda captures now, so changing now moves the invitation's clock.
        var invitation = new SecureInvitation(() => now);
        string Secret() => JsonSerializer.SerializeToElement(invitation.Open(identity, "https://rhino.local:1996", "Rhino")).GetProperty("secret").GetString()!;
        int registered = 0;
        // Register counts its calls, so token1 means exactly one registration.
        string Register() => "token" + ++registered;

        string secret = Secret(), request = Guid.NewGuid().ToString();
        Assert.Equal("token1", invitation.Redeem(secret, request, Register));
        // Redeeming again with the same secret and request returns the stored token without
        // calling Register.
        Assert.Equal("token1", invitation.Redeem(secret, request, Register));
        Assert.Equal(1, registered);

        // Each call to Secret opens a new invitation, and five minutes later that one is expired.
        secret = Secret();
        now = now.AddMinutes(5);
        Assert.Throws<UnauthorizedAccessException>(() => invitation.Redeem(secret, Guid.NewGuid().ToString(), Register));
        secret = Secret();
        // Closing ends the newly opened invitation before its time runs out.
        invitation.Close();
        Assert.Throws<UnauthorizedAccessException>(() => invitation.Redeem(secret, Guid.NewGuid().ToString(), Register));
    }

    [Fact]
    public void RenewingTheIdentityKeepsItsHostIDAndFingerprint()
    {
        var now = DateTimeOffset.UtcNow;
        using var first = new SecureIdentity(folder, now);
        // Recreating the identity 340 days later issues a certificate that lasts longer but keeps
        // the host ID and fingerprint that tablets already hold.
        using var renewed = new SecureIdentity(folder, now.AddDays(340));
        Assert.True(renewed.Certificate.NotAfter > first.Certificate.NotAfter);
        Assert.Equal(first.HostID, renewed.HostID);
        Assert.Equal(first.Fingerprint, renewed.Fingerprint);
    }

    [Fact]
    public void OnlyAPlainLoopbackRequestWithTheMasterTokenManages()
    {
        Assert.True(BridgeOrigin.CanManage(false, IPAddress.Loopback, "Bearer master", "master"));
        // Setting the first argument to true refuses management even with loopback and the master
        // token.
        Assert.False(BridgeOrigin.CanManage(true, IPAddress.Loopback, "Bearer master", "master"));
        // An address that is not loopback is refused.
        Assert.False(BridgeOrigin.CanManage(false, IPAddress.Any, "Bearer master", "master"));
        // A bearer token other than the master token is refused.
        Assert.False(BridgeOrigin.CanManage(false, IPAddress.Loopback, "Bearer device", "master"));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
