/*
 * Open clears any earlier invitation and draws 32 random bytes, written as 64 hex characters,
 * valid for five minutes. URI encodes the payload as unpadded URL-safe base64 JSON. Redeem checks
 * the secret and expiry, runs register once, and then binds the invitation to that request ID.
 */
using System; using System.Security.Cryptography; using System.Text; using System.Text.Json; namespace PASketchRhino; /// <summary>Creates a one-time QR invitation bound to the local Rhino fingerprint.</summary>
public sealed class SecureInvitation { private readonly Func<DateTimeOffset> clock; private DateTimeOffset expires; private string secret=""; private string? acceptedRequest,acceptedToken; public SecureInvitation(Func<DateTimeOffset>? clock=null) {this.clock=clock ?? (()=>DateTimeOffset.UtcNow);} public object Open(SecureIdentity identity,string endpoint,string name) { Close(); secret=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(); expires=clock().AddMinutes(5); return new {version=1,hostID=identity.HostID,name,endpoint,fingerprint=identity.Fingerprint,secret,expires=expires.ToUnixTimeSeconds()}; }
    public static string URI(object payload) { return "pasketch://pair?data="+Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)).TrimEnd('=').Replace('+','-').Replace('/','_'); }
    public string Redeem(string supplied,string requestID,Func<string> register) {
        // After Close the secret is empty, so the length check rejects every redemption. The
        // secret comparison runs in fixed time, and all failures give one message.
        if(!Guid.TryParse(requestID,out _) || secret.Length!=64 || supplied.Length!=64 || clock()>=expires || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(supplied),Encoding.ASCII.GetBytes(secret))) throw new UnauthorizedAccessException("등록 QR이 만료됐습니다. Rhino에서 새 QR을 열어주세요.");
        // A retry with the accepted request ID gets the stored token without calling register
        // again.
        if(acceptedRequest==requestID && acceptedToken!=null) return acceptedToken;
        if(acceptedRequest!=null) throw new UnauthorizedAccessException("이미 사용한 QR입니다. Rhino에서 새 QR을 열어주세요.");
        // If register throws, nothing is recorded, so another request can still redeem the secret.
        string token=register(); acceptedRequest=requestID; acceptedToken=token; return token;
    }
    /// <summary>
    /// Setting expires to MinValue also fails the clock check until the next Open.
    /// </summary>
    public void Close() {secret="";acceptedRequest=null;acceptedToken=null;expires=DateTimeOffset.MinValue;}
}
