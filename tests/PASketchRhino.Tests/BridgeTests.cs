using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PASketchRhino.Tests;

/// <summary>The bridge's jobs, each through the plug-in as the stand-in host loads it.</summary>
public sealed class BridgeTests : HostTest
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own client.
    /// </summary>
    readonly HttpClient client = new();

    [Fact]
    public async Task LoadingStartsTheBridgeForTheMasterToken()
    {
        Assert.True(Start());
        // The plug-in writes RhinoConnection.json on load, and its url must equal the plain bridge
        // address.
        var config = Json(File.ReadAllText(Path.Combine(Data, "RhinoConnection.json")));
        Assert.Equal(Bridge, config.GetProperty("url").GetString());
        Assert.Equal(200, (await Send(client, HttpMethod.Get, Bridge + "/v1/hello", MasterToken)).Status);
        // A wrong bearer token gives 401 with a JSON body whose error field holds the localized
        // text that asks the user to set the connection up again.
        var (status, body) = await Send(client, HttpMethod.Get, Bridge + "/v1/hello", "wrong");
        Assert.Equal(401, status);
        Assert.Equal("Rhino 연결을 다시 설정해주세요.", body.GetProperty("error").GetString());
    }

    [Fact]
    public void ABadRegistryFileFailsTheLoadWithItsMessage()
    {
        Directory.CreateDirectory(Data);
        // The master token "short" breaks the registry's rules, so the load fails and its message
        // reaches the captured output through the host's failing-load line.
        File.WriteAllText(Path.Combine(Data, "RhinoPairedDevices.json"), """{"MasterToken":"short"}""");
        Assert.False(Start());
        Assert.Contains("Rhino 연결 등록 파일을 확인해주세요.", Output);
    }

    [Fact]
    public async Task DisconnectStopsTheBridgeAndConnectStartsItAgain()
    {
        Assert.True(Start());
        // Disconnect closes the listener, so the request fails at the connection and throws
        // instead of returning a status.
        Host.Type("PASketchDisconnect");
        await Assert.ThrowsAsync<HttpRequestException>(() => Send(client, HttpMethod.Get, Bridge + "/v1/hello", MasterToken));
        Host.Type("PASketchConnect");
        Assert.Equal(200, (await Send(client, HttpMethod.Get, Bridge + "/v1/hello", MasterToken)).Status);
        Assert.Contains("On iPad: PA Sketch → Rhino Pen → Pair with QR.", Output);
    }

    [Fact]
    public async Task PairingByCodeGivesATokenAndLimitsTries()
    {
        // On Linux a listener bound to 127.0.0.1 can't add the wildcard prefix, so the registry is shared already.
        string master = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(Data);
        // The registry holds a random master token of 64 hex characters (32 bytes) and empty
        // device lists.
        File.WriteAllText(Path.Combine(Data, "RhinoPairedDevices.json"), JsonSerializer.Serialize(new { Shared = true, MasterToken = master, DeviceTokens = Array.Empty<string>(), SecureDevices = Array.Empty<object>() }));
        Assert.True(Start());
        // Only the master token may ask for a share code, which is valid for 600 seconds and
        // points at port 1998.
        var (_, share) = await Send(client, HttpMethod.Post, Bridge + "/v1/share", master, new { });
        Assert.Equal(600, share.GetProperty("expiresIn").GetInt32());
        Assert.EndsWith(":1998", share.GetProperty("serverURL").GetString());
        string code = share.GetProperty("code").GetString()!;
        // Pairing sends no token, and a wrong code is refused with 401.
        Assert.Equal(401, (await Send(client, HttpMethod.Post, Bridge + "/v1/pair", null, new { code = "000000" })).Status);
        var (status, paired) = await Send(client, HttpMethod.Post, Bridge + "/v1/pair", null, new { code });
        Assert.Equal(200, status);
        Assert.Equal(200, (await Send(client, HttpMethod.Get, Bridge + "/v1/hello", paired.GetProperty("token").GetString())).Status);

        // Five wrong codes use up the peer's tries, so the sixth try is refused even with the
        // right code.
        code = (await Send(client, HttpMethod.Post, Bridge + "/v1/share", master, new { })).Body.GetProperty("code").GetString()!;
        for (int i = 0; i < 5; i++) Assert.Equal(401, (await Send(client, HttpMethod.Post, Bridge + "/v1/pair", null, new { code = "000000" })).Status);
        Assert.Equal(401, (await Send(client, HttpMethod.Post, Bridge + "/v1/pair", null, new { code })).Status);
    }

    [Fact]
    public async Task PairingByInvitationOverTlsGivesADeviceToken()
    {
        Assert.True(Start());
        // The invitation carries the secret, hostID and fingerprint used below.
        var (_, invitation) = await Send(client, HttpMethod.Post, Bridge + "/v2/invitation", MasterToken, new { });
        using var secure = Secure(invitation);
        string secret = invitation.GetProperty("secret").GetString()!, requestID = Guid.NewGuid().ToString();
        var (status, pair) = await Send(secure, HttpMethod.Post, "https://127.0.0.1:1996/v2/pair", null, new { secret, requestID, name = "Test iPad" });
        Assert.Equal(200, status);
        Assert.Equal(invitation.GetProperty("hostID").GetString(), pair.GetProperty("hostID").GetString());
        string device = pair.GetProperty("device").GetString()!;
        Assert.Equal(200, (await Send(secure, HttpMethod.Get, "https://127.0.0.1:1996/v1/hello", device)).Status);
        // Sending the same secret and requestID again returns the same device token instead of
        // registering a second device.
        Assert.Equal(device, (await Send(secure, HttpMethod.Post, "https://127.0.0.1:1996/v2/pair", null, new { secret, requestID, name = "Test iPad" })).Body.GetProperty("device").GetString());
        // The invitation registers only once, so a new requestID with the same secret is refused.
        Assert.Equal(401, (await Send(secure, HttpMethod.Post, "https://127.0.0.1:1996/v2/pair", null, new { secret, requestID = Guid.NewGuid().ToString(), name = "Other" })).Status);
    }

    [Fact]
    public async Task TheIPv6RelayServesLoopbackClients()
    {
        Assert.True(Start());
        // The same port answers on IPv6 loopback and accepts the master token there.
        Assert.Equal(200, (await Send(client, HttpMethod.Get, "http://[::1]:1998/v1/hello", MasterToken)).Status);
    }

    /// <summary>A client that trusts the server only when its RSA public key matches the invitation's fingerprint.</summary>
    internal static HttpClient Secure(JsonElement invitation) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            Convert.ToHexString(SHA256.HashData(certificate!.GetRSAPublicKey()!.ExportRSAPublicKey())).ToLowerInvariant() == invitation.GetProperty("fingerprint").GetString()
    });
}
