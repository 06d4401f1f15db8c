/*
 * Relays a byte stream between a "host" and a "client" that meet in a named room, over either raw
 * TCP wrapped in an outer TLS layer or a WebSocket. Connect is the caller's side: it opens the
 * transport, sends a RelayHello with role, room and token, and returns the stream only after a
 * positive RelayReady. Relay.Run and WebRelay.Run are the server sides: each checks the version,
 * room length and token of the first message, then hands the stream to PairConnection.
 * PairConnection parks a host in the shared, lock-guarded waiting table until a client claims the
 * room, then copies bytes both ways. A semaphore caps concurrent sessions in both servers.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace RemoteDLL;
// Outer TLS is a blind relay seal: it protects Room/Role/token from casual network sniffing,
// but the relay owner still cannot read the inner TLS session.
internal static class Relay{
/// <summary>
/// Every access to waiting happens under this lock, including the client handing its stream to the
/// host's Pair.
/// </summary>
private static readonly object gate=new();
/// <summary>
/// Maps a room to the single host waiting in it; a client removes the entry when it claims it, so
/// each waiting host pairs at most once.
/// </summary>
private static readonly Dictionary<string,Pair> waiting=new();
/// <summary>
/// Client carries the client's stream to the host. Done releases the client's task once the host's
/// session ends. Asynchronous continuations keep the host's code from running inside the lock where
/// SetResult is called.
/// </summary>
private sealed class Pair{public readonly TaskCompletionSource<Stream> Client=new(TaskCreationOptions.RunContinuationsAsynchronously);public readonly TaskCompletionSource Done=new(TaskCreationOptions.RunContinuationsAsynchronously);}
public static async Task<Stream> Connect(Config c,string role,CancellationToken ct){
// A non-empty RelayUrl selects the WebSocket transport instead.
if(c.RelayUrl!="")return await WebRelay.Connect(c,role,ct);
var tcp=new TcpClient();try{
// TimeoutMs bounds the connect, the TLS handshake and the hello. Waiting for a partner gets 55
// seconds separately, more than the 50 seconds a host waits on the relay.
using var handshake=CancellationTokenSource.CreateLinkedTokenSource(ct);handshake.CancelAfter(c.TimeoutMs);
await tcp.ConnectAsync(c.RelayHost,c.RelayPort,handshake.Token);
var tls=await Wire.Client(tcp.GetStream(),c.RelayHost,c.RelayPin,handshake.Token);
await Wire.Write(tls,new RelayHello(1,role,c.Room,c.RelayToken),handshake.Token);
using var pairing=CancellationTokenSource.CreateLinkedTokenSource(ct);pairing.CancelAfter(55_000);
var ready=await Wire.Read<RelayReady>(tls,pairing.Token);
if(!ready.Ready||ready.Version!=1){tls.Dispose();throw new IOException("Relay pairing rejected");}
return tls;
}catch{tcp.Dispose();throw;}}
public static async Task Run(Config c,CancellationToken ct){
if(c.RelayToken.Length<32)throw new ArgumentException("RelayToken must have at least 32 characters");
using var cert=X509CertificateLoader.LoadPkcs12FromFile(c.Certificate,c.CertificatePassword);
var listener=new TcpListener(IPAddress.Parse(c.Bind),c.Port);listener.Start();
// A slot is taken before each accept and released when that session ends, or at once if accept
// throws.
using var slots=new SemaphoreSlim(c.MaxConnections);
try{Console.WriteLine($"RemoteDLL relay listening on {c.Bind}:{c.Port} (outer TLS; inner TLS remains end-to-end)");
while(!ct.IsCancellationRequested){
await slots.WaitAsync(ct);TcpClient tcp;
try{tcp=await listener.AcceptTcpClientAsync(ct);}catch{slots.Release();throw;}
_=Task.Run(async()=>{using(tcp){try{
// This deadline covers only the TLS handshake and the hello; pairing runs on ct and is not bounded
// by TimeoutMs.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(c.TimeoutMs);
var tls=await Wire.Server(tcp.GetStream(),cert,timeout.Token);
await using(tls){
var h=await Wire.Read<RelayHello>(tls,timeout.Token);
// The token is compared through Wire.SecretEquals, and rooms must be 1 to 100 characters, before the
// stream joins any room.
if(h.Version!=1||h.Room.Length<1||h.Room.Length>100||!Wire.SecretEquals(h.Token??"",c.RelayToken))throw new IOException("Relay authentication failed");
await PairConnection(tls,h,ct);}
}catch(Exception e){Console.Error.WriteLine("Relay connection ended: "+e.GetType().Name);}finally{slots.Release();}}});}
}finally{listener.Stop();}
}
internal static async Task PairConnection(Stream stream,RelayHello hello,CancellationToken ct){
if(hello.Role=="host"){
Pair pair;
// A second host for a room is refused while the first is still waiting.
lock(gate){if(waiting.ContainsKey(hello.Room))throw new IOException("Host already waiting in room");pair=new();waiting.Add(hello.Room,pair);}
try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(50_000);
// If no client arrives within 50 seconds, WaitAsync throws and the finally block removes this room
// entry.
var client=await pair.Client.Task.WaitAsync(timeout.Token);
// RelayReady reaches both sides only after pairing, which is what Connect blocks on.
await Wire.Write(stream,new RelayReady(1,true),timeout.Token);await Wire.Write(client,new RelayReady(1,true),timeout.Token);
using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct);
var first=Pump(stream,client,lifetime.Token);var second=Pump(client,stream,lifetime.Token);
// When either direction ends, the other is cancelled; the resulting OperationCanceledException is
// expected and ignored.
await Task.WhenAny(first,second);lifetime.Cancel();try{await Task.WhenAll(first,second);}catch(OperationCanceledException){}
}finally{lock(gate){if(waiting.TryGetValue(hello.Room,out var current)&&ReferenceEquals(current,pair))waiting.Remove(hello.Room);}pair.Done.TrySetResult();}
}else if(hello.Role=="client"){
Pair pair;
// For example, a client arriving after its host timed out finds no entry and is rejected.
lock(gate){if(!waiting.Remove(hello.Room,out pair))throw new IOException("No host waiting in room");pair.Client.SetResult(stream);}
// The client's task stays alive until the host finishes, so its stream is not disposed while the
// host's pumps still use it.
await pair.Done.Task.WaitAsync(ct);}
else throw new IOException("Invalid relay role");}
// The idle deadline is per read operation, not per connection.
private static async Task Pump(Stream input,Stream output,CancellationToken ct){
var buffer=new byte[16*1024];
while(true){
// For example, a direction with no data for 10 minutes cancels its read, which ends the pump and,
// through WhenAny, the whole pairing.
using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct);idle.CancelAfter(TimeSpan.FromMinutes(10));
var n=await input.ReadAsync(buffer,idle.Token);
// A read of zero bytes means the input has closed.
if(n==0)break;
await output.WriteAsync(buffer.AsMemory(0,n),idle.Token);
await output.FlushAsync(idle.Token);
}
}
}
internal static class WebRelay{
public static async Task<Stream> Connect(Config c,string role,CancellationToken ct){
if(!Uri.TryCreate(c.RelayUrl,UriKind.Absolute,out var uri)||uri.Scheme!="wss")throw new ArgumentException("RelayUrl must use wss:// with a valid HTTPS certificate");
var ws=new ClientWebSocket();ws.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
var stream=WebSocketStream.Create(ws,WebSocketMessageType.Binary,true);
try{
using var handshake=CancellationTokenSource.CreateLinkedTokenSource(ct);handshake.CancelAfter(c.TimeoutMs);
await ws.ConnectAsync(uri,handshake.Token);
await Wire.Write(stream,new RelayHello(1,role,c.Room,c.RelayToken),handshake.Token);
using var pairing=CancellationTokenSource.CreateLinkedTokenSource(ct);pairing.CancelAfter(55_000);
var ready=await Wire.Read<RelayReady>(stream,pairing.Token);
// On any failure the catch below disposes the stream, which wraps the socket.
if(ready.Version!=1||!ready.Ready)throw new IOException("Relay pairing rejected");
return stream;
}catch{stream.Dispose();throw;}
}
public static async Task Run(Config c,CancellationToken ct){
if(c.RelayToken.Length<32)throw new ArgumentException("RelayToken must have at least 32 characters");
var builder=WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
await using var app=builder.Build();
// The listener uses plain HTTP; TLS is expected to be supplied in front of it.
app.Urls.Add($"http://{c.Bind}:{c.Port}");
app.UseWebSockets(new WebSocketOptions{KeepAliveInterval=TimeSpan.FromSeconds(20)});
using var slots=new SemaphoreSlim(c.MaxConnections);
app.MapGet("/health",()=>Results.Json(new{status="ok",service="RemoteDLL relay"}));
app.Map("/relay",async http=>{
if(!http.WebSockets.IsWebSocketRequest){http.Response.StatusCode=426;return;}
// A zero wait makes a full relay answer 503 at once instead of queueing the request.
if(!await slots.WaitAsync(0,http.RequestAborted)){http.Response.StatusCode=503;return;}
try{
// The session ends on server shutdown or when the HTTP request is aborted.
using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(ct,http.RequestAborted);
using var socket=await http.WebSockets.AcceptWebSocketAsync();
var stream=WebSocketStream.Create(socket,WebSocketMessageType.Binary,true);
try{
using var deadline=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
deadline.CancelAfter(c.TimeoutMs);
var h=await Wire.Read<RelayHello>(stream,deadline.Token);
if(h.Version!=1||h.Room is null||h.Room.Length<1||h.Room.Length>100||!Wire.SecretEquals(h.Token??"",c.RelayToken))throw new IOException("Relay authentication rejected");
await Relay.PairConnection(stream,h,lifetime.Token);
}finally{await stream.DisposeAsync();}
}catch(Exception e){Console.Error.WriteLine("Web relay session ended: "+e.GetType().Name);}finally{slots.Release();}
});
await app.StartAsync(ct);
Console.WriteLine($"RemoteDLL WebSocket relay ready on {c.Bind}:{c.Port}; publish only behind HTTPS");
// StopAsync gets CancellationToken.None so the stop still runs after ct has been cancelled.
try{await app.WaitForShutdownAsync(ct);}finally{await app.StopAsync(CancellationToken.None);}
}
}
