/*
 * Runs a proxy that lets a local process reach a lab device library on another machine. "init"
 * writes a self-signed certificate and a matching pair of host and broker configurations; every
 * other mode loads a JSON config, resolves its file paths and dispatches. The host accepts TLS
 * sessions, directly over TCP or through outbound relay tunnels, checks each request and hands it
 * to LabAdapter. The broker turns fixed binary requests from a Windows named pipe into versioned
 * Request messages on one TLS connection and writes back a result prefix plus data. One shared
 * cancellation source, fired by Ctrl+C or process exit, ends every loop.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;

namespace RemoteDLL;

static class Program
{
    /// <summary>
    /// Shared stop signal; each accept loop, idle read and Deadline source is linked to it, so one
    /// Cancel unwinds every session.
    /// </summary>
    static readonly CancellationTokenSource stopping=new();

    static async Task<int> Main(string[] args)
    {
        // Setting e.Cancel keeps the process alive so loops end through cancellation and host
        // sessions still reach their handle cleanup.
        Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;stopping.Cancel();};
        AppDomain.CurrentDomain.ProcessExit+=(_,_)=>stopping.Cancel();
        try
        {
            // init is handled before any config is read, because its argument is a directory
            // rather than a config file.
            if(args.Length==2&&args[0]=="init"){Init(Path.GetFullPath(args[1]));return 0;}
            if(args.Length!=2){Console.WriteLine("RemoteDLL prototype: init <directory> | host|broker|relay <config.json>");return 1;}
            var path=Path.GetFullPath(args[1]);
            var c=JsonSerializer.Deserialize<Config>(await File.ReadAllTextAsync(path))??throw new ArgumentException("config");c.Validate();
            // Relative paths resolve against the config file's folder, not the working directory;
            // for example "labdevice.pfx" in C:\lab\host.json becomes C:\lab\labdevice.pfx. An
            // empty value means the field is unused.
            if(c.Library!="")c.Library=Path.GetFullPath(c.Library,Path.GetDirectoryName(path)!);
            if(c.Certificate!="")c.Certificate=Path.GetFullPath(c.Certificate,Path.GetDirectoryName(path)!);
            switch(args[0])
            {
                case "host":await Host(c);break;
                case "broker":await Broker(c);break;
                case "relay":await Relay.Run(c,stopping.Token);break;
                case "relay-web":await WebRelay.Run(c,stopping.Token);break;
                case "probe":await Probe.Run(c,stopping.Token);break;
                default:throw new ArgumentException("Unknown mode");
            }
            return 0;
        }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested){return 0;}
        catch(Exception e)
        {
            // Only the exception type and message are printed, with exit code 1; a cancellation
            // caused by the stop signal instead returns 0.
            await Console.Error.WriteLineAsync("RemoteDLL: "+e.GetType().Name+": "+e.Message);
            return 1;
        }
    }

    static void Init(string dir)
    {
        Directory.CreateDirectory(dir);
        // The directory is created first, but nothing is written if host.json already exists.
        if(File.Exists(Path.Combine(dir,"host.json")))throw new IOException("Configuration already exists; refusing to overwrite.");
        using var key=RSA.Create(3072);
        var req=new CertificateRequest("CN=RemoteDLL LabDevice",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        var san=new SubjectAlternativeNameBuilder();san.AddDnsName("localhost");san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
        // Validity starts five minutes in the past, so a peer whose clock is slightly behind still
        // accepts it, and lasts 90 days.
        using var cert=req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddDays(90));
        // 24 random bytes give a 48-character hex password; the 32-byte tokens below give 64
        // characters each.
        var pass=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        File.WriteAllBytes(Path.Combine(dir,"labdevice.pfx"),cert.Export(X509ContentType.Pfx,pass));
        // ServerPin is the uppercase hex SHA-256 of the certificate's DER bytes, so the broker can
        // check the exact certificate rather than a chain.
        var host=new Config{Certificate="labdevice.pfx",CertificatePassword=pass,ServerPin=Convert.ToHexString(SHA256.HashData(cert.RawData)),Token=token,Library="LabDevice.dll",RelayToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(32))};
        var o=new JsonSerializerOptions{WriteIndented=true};
        File.WriteAllText(Path.Combine(dir,"host.json"),JsonSerializer.Serialize(host,o));
        // broker.json reuses the same object with certificate, password and library blanked, so it
        // shares the token, pin and relay token but carries no private key.
        host.Certificate="";host.CertificatePassword="";host.Library="";
        File.WriteAllText(Path.Combine(dir,"broker.json"),JsonSerializer.Serialize(host,o));
        Console.WriteLine("Generated private demo configuration and 90-day certificate. Protect this directory; copy only broker.json to equipment 1.");
    }

    /// <summary>
    /// Caller owns and disposes the result; it cancels after TimeoutMs or on stop, whichever comes
    /// first.
    /// </summary>
    static CancellationTokenSource Deadline(Config c)=>CancellationTokenSource.CreateLinkedTokenSource(stopping.Token).WithTimeout(c.TimeoutMs);
    static async Task Host(Config c)
    {
        using var adapter=new LabAdapter(c);
        using var cert=X509CertificateLoader.LoadPkcs12FromFile(c.Certificate,c.CertificatePassword);
        // The certificate is loaded in both modes because the host is the TLS server whether the
        // connection arrives by TCP or by relay.
        if(c.UsesRelay){await HostViaRelay(c,adapter,cert);return;}
        var listener=new TcpListener(IPAddress.Parse(c.Bind),c.Port);listener.Start();
        // The semaphore caps live sessions at MaxConnections; a slot is taken before accepting, so
        // excess clients wait in the listen backlog.
        Console.WriteLine($"LabDevice host listening on {c.Bind}:{c.Port} (TLS)");using var slots=new SemaphoreSlim(c.MaxConnections);
        try
        {
        while(!stopping.IsCancellationRequested)
        {await slots.WaitAsync(stopping.Token);TcpClient client;try{client=await listener.AcceptTcpClientAsync(stopping.Token);}catch{slots.Release();throw;}
         // If accept throws, its slot is returned before rethrowing; otherwise the detached
         // session task returns it in finally. This deadline bounds only the TLS handshake, since
         // Serve makes its own per request.
         var _=Task.Run(async()=>{using(client)try{using var deadline=Deadline(c);await using var tls=await Wire.Server(client.GetStream(),cert,deadline.Token);await Serve(tls,c,adapter);}catch(Exception e){await Console.Error.WriteLineAsync("Host connection ended: "+e.GetType().Name);}finally{slots.Release();}});}
        }finally{listener.Stop();}
    }
    static async Task Serve(Stream stream,Config c,LabAdapter adapter)
    {
        // handles records what this session opened so Cleanup can release it when the connection
        // drops; lastId starting at 0 means the first Id must be at least 1.
        var handles=new HashSet<int>();long lastId=0;
        try
        {
            while(!stopping.IsCancellationRequested)
            {
                // The wait for the next request uses only the stop token, as the broker's header wait
                // does, so an idle session keeps its handles; the deadline bounds the reply.
                var request=await Wire.Read<Request>(stream,stopping.Token);using var deadline=Deadline(c);
                // The token is compared with Wire.SecretEquals, and ids must strictly increase per
                // connection, so a recorded request replayed on the same session is rejected and
                // the connection dropped.
                if(!Wire.SecretEquals(request.Token??"",c.Token)||request.Version!=1||request.Id<=lastId)throw new InvalidDataException("Authentication/version/sequence rejected");
                // Each reply is written before the next read, so one session handles strictly one
                // request at a time.
                lastId=request.Id;Response response=await adapter.Call(request,handles);await Wire.Write(stream,response,deadline.Token);
            }
        }finally{await adapter.Cleanup(handles);}
    }

    /// <summary>
    /// Each free slot opens one outbound tunnel that waits for a client; a failed connect returns
    /// the slot and retries after two seconds.
    /// </summary>
    static async Task HostViaRelay(Config c,LabAdapter adapter,X509Certificate2 cert)
    {
        Console.WriteLine("LabDevice host connecting outbound to relay");using var slots=new SemaphoreSlim(c.MaxConnections);
        while(!stopping.IsCancellationRequested)
        {
            await slots.WaitAsync(stopping.Token);
            try
            {
                var tunnel=await Relay.Connect(c,"host",stopping.Token);
                var _=Task.Run(async()=>{await using(tunnel)try{using var deadline=Deadline(c);await using var tls=await Wire.Server(tunnel,cert,deadline.Token);await Serve(tls,c,adapter);}catch(Exception e){await Console.Error.WriteLineAsync("Relay session ended: "+e.GetType().Name);}finally{slots.Release();}});
            }
            catch(Exception e){slots.Release();await Console.Error.WriteLineAsync("Relay unavailable: "+e.GetType().Name);await Task.Delay(2000,stopping.Token);}
        }
    }

    [SuppressMessage("Interoperability","CA1416:Validate platform compatibility",Justification="The broker command rejects non-Windows operating systems before constructing this Windows-only pipe.")]
    static async Task Broker(Config c)
    {
        // Named pipes are reached only past this guard, which the suppression attributes rely on.
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Native proxy uses Windows named pipes; Linux host and relay are supported.");
        Console.WriteLine("LabDevice broker ready: "+c.Pipe);using var slots=new SemaphoreSlim(c.MaxConnections);
        while(!stopping.IsCancellationRequested)
        {
            await slots.WaitAsync(stopping.Token);
            // One pipe instance per session; the instance limit equals the semaphore size, and
            // CurrentUserOnly limits clients to the same user account.
            var pipe=new NamedPipeServerStream(c.Pipe,PipeDirection.InOut,c.MaxConnections,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous);
            // An unconnected pipe is disposed and its slot returned before the exception leaves
            // the loop.
            try{await pipe.WaitForConnectionAsync(stopping.Token);}catch{pipe.Dispose();slots.Release();throw;}
            var _=Task.Run(async()=>{await using(pipe)try{await Bridge(pipe,c);}catch(Exception e){await Console.Error.WriteLineAsync("Broker session ended: "+e.GetType().Name);}finally{slots.Release();}});
        }
    }

    [SuppressMessage("Interoperability","CA1416:Validate platform compatibility",Justification="Reached only from Broker after the explicit Windows operating-system guard.")]
    internal static async Task Bridge(Stream pipe,Config c)
    {
        // Each pipe session gets its own remote connection; connectionDeadline covers only
        // connecting and the TLS handshake.
        using var tcp=new TcpClient();
        {using var connectionDeadline=Deadline(c);Stream transport;
         if(c.UsesRelay)transport=await Relay.Connect(c,"client",connectionDeadline.Token);
         else{await tcp.ConnectAsync(c.Host!,c.Port,connectionDeadline.Token);transport=tcp.GetStream();}
         // id starts at 0 and is pre-incremented, so the first request carries 1, matching the
         // host's strictly increasing rule.
         await using var tls=await Wire.Client(transport,c.Host!,c.ServerPin!,connectionDeadline.Token);long id=0;
         while(!stopping.IsCancellationRequested)
         {
             // The header wait uses only the stop token so an idle local client is never timed
             // out; the deadline starts once a header arrives.
             var header=new byte[16];await pipe.ReadExactlyAsync(header,stopping.Token);using var deadline=Deadline(c);
             // Header is four little-endian int32 values: magic, op, handle and count.
             int magic=BinaryPrimitives.ReadInt32LittleEndian(header),op=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)),handle=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8)),count=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
             if(magic!=1||count<0||count>65536||op is<1 or>5)throw new InvalidDataException("Invalid local request");
             // Only op 3 sends a payload of count bytes after the header; for other ops count is
             // just a requested size.
             byte[]? data=op==3?new byte[count]:null;if(data!=null)await pipe.ReadExactlyAsync(data,deadline.Token);
             await Wire.Write(tls,new Request(1,++id,c.Token,op,handle,count,data),deadline.Token);
             var response=await Wire.Read<Response>(tls,deadline.Token);
             // The reply must echo the id, carry no more than count bytes, and carry data only for
             // op 4 with Result equal to its length; for example, with count 100, Result 40 and 40
             // bytes passes, while 39 bytes is rejected.
             if(response.Version!=1||response.Id!=id||response.Data?.Length>count||response.Data is{Length:>0}&&!(op==4&&response.Result==response.Data.Length))throw new InvalidDataException("Invalid response");
             // The pipe reply is Result then data length as little-endian int32, with length 0
             // when there is no data, followed by the data bytes.
             var prefix=new byte[8];BinaryPrimitives.WriteInt32LittleEndian(prefix,response.Result);BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(4),response.Data?.Length??0);
             await pipe.WriteAsync(prefix,deadline.Token);if(response.Data!=null)await pipe.WriteAsync(response.Data,deadline.Token);await pipe.FlushAsync(deadline.Token);
         }}
    }

    /// <summary>
    /// Returns the same source so Deadline can create and arm it in one expression.
    /// </summary>
    static CancellationTokenSource WithTimeout(this CancellationTokenSource source,int ms){source.CancelAfter(ms);return source;}
}

/// <summary>
/// Positional records; the roles this file passes to Relay.Connect are "host" and "client".
/// </summary>
internal record RelayHello(int Version,string Role,string Room,string Token);
internal record RelayReady(int Version,bool Ready);
