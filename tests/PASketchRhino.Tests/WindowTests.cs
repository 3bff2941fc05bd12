using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PASketchRhino.Tests;

/// <summary>The Connect window, shown as text by the stand-in Eto platform and clicked by typed lines.</summary>
public sealed class WindowTests : HostTest
{
    const string Title = "== PA Sketch · Connect iPad ==";

    /// <summary>The invitation behind the last pairing link put on the clipboard.</summary>
    System.Text.Json.JsonElement CopiedInvitation()
    {
        Host.Type("Copy Pairing Link");
        // Only the last clipboard line is used, so a newer copy wins over earlier ones.
        string data = Output.Split('\n').Last(l => l.StartsWith("Clipboard: pasketch://pair?data="))["Clipboard: pasketch://pair?data=".Length..].Trim();
        // The link uses base64url without padding: '-' and '_' become '+' and '/', and '=' pads to
        // a multiple of four, so 10 characters get two and 12 get none.
        data = data.Replace('-', '+').Replace('_', '/').PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
        return Json(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
    }

    static async Task<(int Status, System.Text.Json.JsonElement Body)> Redeem(System.Text.Json.JsonElement invitation, string name = "Test iPad")
    {
        using var secure = BridgeTests.Secure(invitation);
        return await Send(secure, HttpMethod.Post, "https://127.0.0.1:1996/v2/pair", null, new { secret = invitation.GetProperty("secret").GetString(), requestID = Guid.NewGuid().ToString(), name });
    }

    [Fact]
    public void ConnectOpensOneWindowWithAQRCode()
    {
        Assert.True(Start());
        Host.Type("PASketchConnect");
        // A second connect adds no second title, so the open window is reused.
        Host.Type("PASketchConnect");
        Assert.Single(Output.Split('\n'), l => l == Title);
        Assert.Contains("[image ", Output);
        Assert.Contains("One iPad · Valid for 5 minutes · Keep this window open", Output);
    }

    [Fact]
    public async Task TheCopiedLinkRedeemsUntilANewQRReplacesIt()
    {
        Assert.True(Start());
        Host.Type("PASketchConnect");
        var replaced = CopiedInvitation();
        Host.Type("New QR");
        // After a new QR code the earlier invitation is refused, while the freshly copied one
        // redeems.
        Assert.Equal(401, (await Redeem(replaced)).Status);
        Assert.Equal(200, (await Redeem(CopiedInvitation())).Status);
    }

    [Fact]
    public async Task APairedTabletIsListedAndForgottenOnlyOnYes()
    {
        Assert.True(Start());
        Host.Type("PASketchConnect");
        var invitation = CopiedInvitation();
        string device = (await Redeem(invitation)).Body.GetProperty("device").GetString()!;
        // The window lists the tablet a little later, so this waits up to 50 × 100 ms for it to
        // appear.
        for (int i = 0; i < 50 && !Output.Contains("Test iPad"); i++) await Task.Delay(100);
        Assert.Contains("[Forget]", Output);
        using var secure = BridgeTests.Secure(invitation);

        // The queued answer replies to the confirmation: "n" keeps the device working and "y"
        // revokes its token.
        EtoPlatform.Answer("n");
        Host.Type("Forget");
        Assert.Equal(200, (await Send(secure, HttpMethod.Get, "https://127.0.0.1:1996/v1/hello", device)).Status);
        EtoPlatform.Answer("y");
        Host.Type("Forget");
        Assert.Equal(401, (await Send(secure, HttpMethod.Get, "https://127.0.0.1:1996/v1/hello", device)).Status);
        Assert.EndsWith("No paired iPads yet.\nDeveloped by AlveRen\n", Output);
    }

    [Fact]
    public async Task ClosingEndsTheInvitationAndConnectOpensAFreshWindow()
    {
        Assert.True(Start());
        Host.Type("PASketchConnect");
        var invitation = CopiedInvitation();
        Host.Type("Close");
        Assert.Equal(401, (await Redeem(invitation)).Status);
        Host.Type("PASketchConnect");
        // The title must appear again after the closed marker, which shows that a new window
        // opened.
        Assert.Contains(Title, Output[Output.IndexOf("== PA Sketch · Connect iPad closed ==")..]);
    }

    [Fact]
    public void AnInvitationThatCannotOpenShowsItsErrorAndNoQRCode()
    {
        using var taken = new TcpListener(IPAddress.IPv6Any, 1996);
        taken.Server.DualMode = true;
        taken.Start();
        // Port 1996 is held in dual mode, and a second bind shows the exact socket error the
        // window should print.
        string error = Assert.Throws<SocketException>(() => new TcpListener(IPAddress.IPv6Any, 1996).Start()).Message;
        Assert.True(Start());
        Host.Type("PASketchConnect");
        Assert.Contains(error, Output);
        Assert.DoesNotContain("[image ", Output);
    }
}
