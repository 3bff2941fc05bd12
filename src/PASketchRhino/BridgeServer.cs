/*
 * Serves the active Rhino document over HTTP to paired devices. Start opens a port 1998 listener
 * (every interface once sharing is on, otherwise loopback only) and a loopback listener on 1994
 * whose peer addresses come from LegacyIPv6Relay. When needed, StartSecure adds a loopback
 * listener on 1995 behind a SecureRelay on 1996. Loop accepts requests and Handle routes them to
 * pairing, management or document endpoints, running document work on Rhino's UI thread through
 * OnUI. The registry, pair code, expiry, invitation and identity are shared between requests and
 * guarded by the gate lock.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Rhino;

namespace PASketchRhino;

public static class BridgeOrigin {
 /// <summary>
 /// All three must hold: a plain (non-secure) listener, a loopback peer, and the header exactly
 /// "Bearer " plus the master token, so secure-channel clients can never manage pairing.
 /// </summary>
 public static bool CanManage(bool secure,IPAddress peer,string? authorization,string masterToken)=>!secure && IPAddress.IsLoopback(peer) && authorization=="Bearer "+masterToken;
}

public sealed class PairAttemptLimiter {
 readonly Dictionary<string,(DateTime Start,int Count)> attempts=new();
 /// <summary>
 /// Uses a one-minute window per peer address; a missing entry defaults to a zero start, so the
 /// first call opens a new window. Calls are counted even when refused: calls one to five return
 /// true, the sixth returns false until the window passes.
 /// </summary>
 public bool Allow(IPAddress peer,DateTime now){
  var key=peer.ToString();
  attempts.TryGetValue(key,out var state);
  if((now-state.Start).TotalMinutes>=1) state=(now,0);
  attempts[key]=(state.Start,state.Count+1);
  return state.Count<5;
 }
 /// <summary>
 /// Share calls this when issuing a new code, so earlier failures do not block it.
 /// </summary>
 public void Clear()=>attempts.Clear();
}

public static class BridgeServer {
 public static readonly BridgeEngine Engine = new();
 static readonly object gate=new();
 static readonly SecureInvitation invitation=new();
 public static string SecureStatus{get;private set;}="";
 static HttpListener? listener,secureListener,ipv6Listener;
 static LegacyIPv6Relay? legacyIPv6;
 static SecureIdentity? identity;
 static SecureRelay? relay;
 static BonjourPublisher? publisher;
 static PairingRegistry? registry;
 static string pairCode="";
 static DateTime expires;
 /// <summary>
 /// Volatile because the LegacyIPv6Relay delegate reads it outside the gate lock.
 /// </summary>
 static volatile bool shared;
 static readonly PairAttemptLimiter attempts=new();
 /// <summary>
 /// Caps Handle at four at once; Loop uses Wait(0), so a fifth request gets 503 immediately instead
 /// of queueing.
 /// </summary>
 static readonly SemaphoreSlim concurrent=new(4);
 public static void Start(){
  if(listener?.IsListening==true)return;
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"JaldeZa","PASketch");
  Directory.CreateDirectory(folder);
  // The registry's saved sharing flag decides whether the primary listener binds all interfaces.
  lock(gate){registry=new PairingRegistry(folder);registry.WriteMacConfig();shared=registry.Shared;}
  var primary=new HttpListener();primary.Prefixes.Add(shared?"http://*:1998/":"http://127.0.0.1:1998/");
  var ipv6=new HttpListener();ipv6.Prefixes.Add("http://127.0.0.1:1994/");
  try{
   primary.Start();ipv6.Start();
   legacyIPv6=new LegacyIPv6Relay(()=>shared,1998,1994);
   listener=primary;ipv6Listener=ipv6;
   _=Loop(primary,false,null);_=Loop(ipv6,false,legacyIPv6);
  }catch{legacyIPv6?.Dispose();legacyIPv6=null;primary.Close();ipv6.Close();throw;}
  // A secure start failure does not fail Start; its message goes to SecureStatus.
  if(shared||registry.SecureEnabled)try{StartSecure();}catch(Exception e){SecureStatus=e.Message;}
 }
 /// <summary>
 /// Clearing the pair code and shared flag under the lock makes any outstanding code unusable after
 /// a stop.
 /// </summary>
 public static void Stop(){publisher?.Dispose();publisher=null;relay?.Dispose();relay=null;secureListener?.Close();secureListener=null;legacyIPv6?.Dispose();legacyIPv6=null;ipv6Listener?.Close();ipv6Listener=null;listener?.Close();listener=null;lock(gate){invitation.Close();registry=null;pairCode="";shared=false;identity?.Dispose();identity=null;}}
 /// <summary>
 /// The identity is kept across restarts, and the relay gets its certificate with ports 1996 and
 /// 1995.
 /// </summary>
 static void StartSecure(){
  if(secureListener?.IsListening==true)return;
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"JaldeZa","PASketch");
  identity??=new SecureIdentity(folder);
  var l=new HttpListener();l.Prefixes.Add("http://127.0.0.1:1995/");
  try{
   l.Start();
   relay=new SecureRelay(identity.Certificate,1996,1995);
   secureListener=l;_=Loop(l,true);
  }catch{l.Close();throw;}
  // Publishing failure only changes SecureStatus; the secure listener stays running.
  try{
   publisher=new BonjourPublisher(identity.HostID,$"{Environment.MachineName} · Rhino",1996);
   SecureStatus="주변 Rhino 찾기 켜짐";
  }catch(Exception e){SecureStatus=e.Message;}
 }
 public static object OpenInvitation(){
    Start();
    lock(gate){
     StartSecure();
     registry!.EnableSecure();
     var host=Dns.GetHostName();if(!host.EndsWith(".local",StringComparison.OrdinalIgnoreCase))host+=".local";
     var url=$"https://{host}:1996";
     return invitation.Open(identity!,url,Environment.MachineName);
    }
   }
 public static void CloseInvitation(){lock(gate)invitation.Close();}
 public static object[] Devices(){lock(gate)return registry?.Devices()??[];}
 public static void Revoke(string id){lock(gate){if(registry==null)return;registry.Revoke(id);}}
 static object Share(){
  lock(gate){
   // If the registry cannot enable sharing, the wildcard prefix is removed again so the listener
   // keeps its old binding.
   if(!shared){listener!.Prefixes.Add("http://*:1998/");try{registry!.EnableSharing();shared=true;}catch{listener.Prefixes.Remove("http://*:1998/");throw;}}
   // A six-digit code from 100000 to 999999, valid ten minutes (the 600 seconds reported).
   pairCode=RandomNumberGenerator.GetInt32(100000,1000000).ToString();
   expires=DateTime.UtcNow.AddMinutes(10);
    var host=Dns.GetHostName();if(!host.EndsWith(".local",StringComparison.OrdinalIgnoreCase))host+=".local";
    var url=$"http://{host}:1998";attempts.Clear();return new{serverURL=url,code=pairCode,expiresIn=600};
  }
 }
 /// <summary>
 /// Peers arriving through the IPv6 relay are resolved by the relay, and unresolved ones get 401.
 /// GetContextAsync throws once the listener is closed, which ends the loop.
 /// </summary>
 static async Task Loop(HttpListener l,bool secure,LegacyIPv6Relay? originRelay=null){while(l.IsListening){HttpListenerContext c;try{c=await l.GetContextAsync();}catch{break;}var peer=c.Request.RemoteEndPoint?.Address;if(originRelay!=null){if(!originRelay.TryResolvePeer(c.Request.RemoteEndPoint,out peer)){c.Response.StatusCode=401;c.Response.Close();continue;}}if(peer==null){c.Response.StatusCode=401;c.Response.Close();continue;}if(!concurrent.Wait(0)){c.Response.StatusCode=503;c.Response.Close();continue;}_=Task.Run(async()=>{try{await Handle(c,secure,peer);}finally{concurrent.Release();}});}}
 static async Task Handle(HttpListenerContext c,bool secure,IPAddress peer){string body;int status=200;try{var path=c.Request.Url!.AbsolutePath;
   if(secure&&path=="/v2/pair"&&c.Request.HttpMethod=="POST"){
    var b=await ReadBody(c.Request);using var doc=JsonDocument.Parse(b);
    // The device name defaults to "iPad" when null. A missing property throws and is answered with
    // 409.
    lock(gate)body=BridgeEngine.Serialize(new{device=invitation.Redeem(doc.RootElement.GetProperty("secret").GetString()??"",doc.RootElement.GetProperty("requestID").GetString()??"",()=>registry!.RegisterSecureDevice(doc.RootElement.GetProperty("name").GetString()??"iPad")),hostID=identity!.HostID});
   }else if(!secure&&path=="/v1/pair"&&c.Request.HttpMethod=="POST"){
    var b=await ReadBody(c.Request);
    var code=JsonDocument.Parse(b).RootElement.GetProperty("code").GetString();
    // The rate check runs first, so even a correct code is refused after five tries in a minute.
    // Blanking pairCode on success makes each code single-use.
    lock(gate){var now=DateTime.UtcNow;if(!attempts.Allow(peer,now)||string.IsNullOrEmpty(pairCode)||now>expires||code!=pairCode)throw new UnauthorizedAccessException("연결코드가 만료되었거나 일치하지 않습니다. Mac에서 새 코드를 확인해주세요.");var token=registry!.RegisterDevice();pairCode="";body=BridgeEngine.Serialize(new{token});}
   }else{
   var auth=c.Request.Headers["Authorization"]??"";
    // auth[7..] drops the "Bearer " prefix, and a null registry counts as rejection.
    bool ok;lock(gate)ok=auth.StartsWith("Bearer ")&&(secure?registry?.AcceptsSecure(auth[7..]):registry?.Accepts(auth[7..]))==true;if(!ok)throw new UnauthorizedAccessException("Rhino 연결을 다시 설정해주세요.");
    if(path=="/v1/share"&&c.Request.HttpMethod=="POST"){if(!BridgeOrigin.CanManage(secure,peer,auth,registry!.MasterToken))throw new UnauthorizedAccessException("Mac에서 연결 정보를 열어주세요.");body=BridgeEngine.Serialize(Share());}
    else if(path=="/v2/invitation"&&c.Request.HttpMethod=="POST"){if(!BridgeOrigin.CanManage(secure,peer,auth,registry!.MasterToken))throw new UnauthorizedAccessException("Rhino 컴퓨터에서 등록을 열어주세요.");body=BridgeEngine.Serialize(OpenInvitation());}
    else{
     var payload=c.Request.HttpMethod=="POST"?await ReadBody(c.Request):"";
     // Document endpoints run on the UI thread, and an unknown route throws, giving 409.
     body=await OnUI(()=>{var doc=RhinoDoc.ActiveDoc??throw new InvalidOperationException("Rhino에서 모델을 열어주세요.");if(path=="/v1/hello"&&c.Request.HttpMethod=="GET")return BridgeEngine.Serialize(Engine.Info(doc));if(path=="/v1/scene"&&c.Request.HttpMethod=="GET")return BridgeEngine.Serialize(Engine.Scene(doc));if(path=="/v1/view"&&c.Request.HttpMethod=="GET")return BridgeEngine.Serialize(Engine.View(doc));if(path=="/v1/view"&&c.Request.HttpMethod=="POST")return Engine.UpdateView(doc,payload);if(path=="/v1/curves"&&c.Request.HttpMethod=="POST")return Engine.Edit(doc,payload);if(path=="/v1/interpolate"&&c.Request.HttpMethod=="POST")return Engine.Interpolate(doc,payload);if(path=="/v1/shapes"&&c.Request.HttpMethod=="POST")return Engine.Shape(doc,payload);throw new InvalidOperationException("지원하지 않는 연결 요청입니다.");});
    }
   }}catch(Exception e){status=e is UnauthorizedAccessException?401:409;body=BridgeEngine.Serialize(new{error=e.Message});}
   // Write failures are ignored, but the response is always closed.
   try{var bytes=Encoding.UTF8.GetBytes(body);c.Response.StatusCode=status;c.Response.ContentType="application/json; charset=utf-8";c.Response.ContentLength64=bytes.Length;await c.Response.OutputStream.WriteAsync(bytes);}catch{}finally{c.Response.Close();}
 }
 static async Task<string> ReadBody(HttpListenerRequest request){
  // An unknown length (-1, as with chunked bodies) is rejected, as is anything above 4,000,000
  // bytes. The loop checks the size again in case more arrives than declared.
  if(request.ContentLength64<0||request.ContentLength64>4_000_000)throw new InvalidOperationException("요청 크기를 확인해주세요.");
  using var cts=new CancellationTokenSource(TimeSpan.FromSeconds(10));
  using var stream=new MemoryStream();
  var buf=new byte[8192];int n;
  while((n=await request.InputStream.ReadAsync(buf,cts.Token))>0){stream.Write(buf,0,n);if(stream.Length>4_000_000)throw new InvalidOperationException("요청이 너무 큽니다.");}
  return Encoding.UTF8.GetString(stream.ToArray());
 }
 /// <summary>
 /// RunContinuationsAsynchronously keeps the awaiting code from continuing on the UI thread.
 /// Exceptions thrown by fn reach the caller through the task.
 /// </summary>
 static async Task<string> OnUI(Func<string> fn){var done=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);RhinoApp.InvokeOnUiThread(()=>{try{done.SetResult(fn());}catch(Exception e){done.SetException(e);}});return await done.Task;}
}
