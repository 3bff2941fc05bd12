/*
 * Keeps a persistent host identity made of a GUID host ID and a self-signed RSA certificate with
 * an exportable private key, stored as JSON in the given directory. The constructor loads the file
 * if it exists; otherwise it creates a new ID and a 3072-bit key. A loaded certificate that
 * expires within 30 days, or whose validity exceeds about a year, is reissued with the same key
 * and saved back. Fingerprint hashes only the public key, so it survives reissue.
 */
using System; using System.IO; using System.Net.NetworkInformation; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text.Json; namespace PASketchRhino; public sealed class SecureIdentity:IDisposable {
    public X509Certificate2 Certificate { get; private set; }
    public string HostID { get; }
    /// <summary>
    /// This is the SHA-256 of the RSA public key encoding, written as lowercase hex.
    /// </summary>
    public string Fingerprint { get { using(RSA key=Certificate.GetRSAPublicKey()){ return Convert.ToHexString(SHA256.HashData(key.ExportRSAPublicKey())).ToLowerInvariant(); } } }
    public SecureIdentity(string directory,DateTimeOffset? verificationTime=null) {
        // verificationTime fixes the time used for both the expiry check and issuing. Without it,
        // the current UTC time is used.
        Directory.CreateDirectory(directory); DateTimeOffset now=verificationTime ?? DateTimeOffset.UtcNow; string path=Path.Combine(directory,"RhinoSecureIdentity.json");
        // An existing file must hold a GUID hostID and a PFX with a private key, or the
        // constructor throws. Renewal uses the stored private key, so the fingerprint stays the
        // same.
        if(File.Exists(path)) {
            using JsonDocument document=JsonDocument.Parse(File.ReadAllText(path)); HostID=document.RootElement.GetProperty("hostID").GetString()!; if(!Guid.TryParse(HostID,out _)) throw new InvalidOperationException("Rhino 보안 등록 파일을 확인해주세요."); Certificate=Import(Convert.FromBase64String(document.RootElement.GetProperty("pfx").GetString()!)); if(!Certificate.HasPrivateKey) throw new InvalidOperationException("Rhino 보안 키를 확인해주세요."); if(Certificate.NotAfter.ToUniversalTime()<now.AddDays(30).UtcDateTime || (Certificate.NotAfter-Certificate.NotBefore).TotalDays>365.1) { using RSA key=Certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("Rhino 보안 키를 확인해주세요."); X509Certificate2 renewed=Issue(key,now); Save(path,renewed); Certificate.Dispose(); Certificate=renewed; }
        } else { HostID=Guid.NewGuid().ToString(); using RSA key=RSA.Create(3072); Certificate=Issue(key,now); Save(path,Certificate); }
    }
    /// <summary>
    /// The certificate runs from one day before now to 364 days after, 365 days in all, which stays
    /// under the 365.1-day renewal test. The subject uses HostID, so HostID must be set before this
    /// is called.
    /// </summary>
    private X509Certificate2 Issue(RSA key,DateTimeOffset now) {
        CertificateRequest request=new CertificateRequest("CN=PA Sketch "+HostID,key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true)); request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1")},true)); request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey,false));
        // Names cover localhost and the machine host name, with ".local" appended unless it is
        // already there.
        SubjectAlternativeNameBuilder names=new SubjectAlternativeNameBuilder(); names.AddDnsName("localhost"); string host=System.Net.Dns.GetHostName(); names.AddDnsName(host.EndsWith(".local")?host:host+".local"); request.CertificateExtensions.Add(names.Build());
        using X509Certificate2 temporary=request.CreateSelfSigned(now.AddDays(-1),now.AddDays(364)); return Import(temporary.Export(X509ContentType.Pfx));
    }
    /// <summary>
    /// The PFX has no password and is marked Exportable, so Save can export it again.
    /// </summary>
    private static X509Certificate2 Import(byte[] bytes) { return new X509Certificate2(bytes,(string)null!,X509KeyStorageFlags.Exportable); }
    /// <summary>
    /// The JSON holds the same hostID and pfx fields the constructor reads back.
    /// </summary>
    private void Save(string path,X509Certificate2 certificate) { PairingRegistry.WritePrivate(path,JsonSerializer.Serialize(new {hostID=HostID,pfx=Convert.ToBase64String(certificate.Export(X509ContentType.Pfx))})); }
    public void Dispose() { Certificate.Dispose(); }
}
