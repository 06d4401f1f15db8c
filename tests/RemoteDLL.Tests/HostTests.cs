/*
 * Checks the host that HostFixture starts from init's files. It covers init's broker copy, probes
 * run with the right and a wrong token, and framed requests sent straight over pinned TLS. Direct
 * connections load broker.json for the pin and token. They build each Request by position
 * (Version, Id, Token, Op, Handle, Count, Data) and read one Response frame back for each request.
 * All tests in the class share the one host process, which the fixture kills with its process tree
 * once they finish.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using Xunit;

namespace RemoteDLL.Tests;

// One host, started from init's files, serves every test in the class.
public sealed class HostFixture:IAsyncLifetime
{
    public string Dir="";Process? host;
    // A short TimeoutMs lets a test pause past the host's deadline.
    public async Task InitializeAsync(){Dir=await Deployment.Init("demo");host=Deployment.Start("host",Deployment.Edit(Path.Combine(Dir,"host.json"),"host.json",j=>j["TimeoutMs"]=2000));}
    /// <summary>
    /// Kill(true) ends the whole process tree, and the null checks cover an InitializeAsync that
    /// failed before the host started.
    /// </summary>
    public Task DisposeAsync(){host?.Kill(true);host?.Dispose();return Task.CompletedTask;}
}

public class HostTests(HostFixture fixture):IClassFixture<HostFixture>
{
    string Broker=>Path.Combine(fixture.Dir,"broker.json");

    [Fact]
    public async Task InitWritesBrokerCopyWithoutSecretsAndRefusesToOverwrite()
    {
        var host=Deployment.Load(Path.Combine(fixture.Dir,"host.json"));var broker=Deployment.Load(Broker);
        // The pin is the hex SHA-256 that Wire.Client compares against, so its 32 bytes give 64
        // characters.
        Assert.True(File.Exists(Path.Combine(fixture.Dir,host.Certificate)));Assert.Equal(64,host.ServerPin!.Length);
        Assert.Equal((host.ServerPin,host.Token),(broker.ServerPin,broker.Token));
        Assert.Equal(("","",""),(broker.Certificate,broker.CertificatePassword,broker.Library));
        // A second init on a folder that already holds the files exits with code 1.
        Assert.Equal(1,(await Deployment.Run("init",fixture.Dir)).Code);
    }

    [Fact]
    public async Task ProbeSucceedsAndWrongTokenIsRefused()
    {
        var ok=await Deployment.Run("probe",Broker);Assert.True(ok.Code==0,ok.Output);Assert.Contains("Probe ok: open 1",ok.Output);
        // Prefixing "0" gives a token that differs from the host's, so the probe exits with 1.
        Assert.Equal(1,(await Deployment.Run("probe",Deployment.Edit(Broker,"wrong-token.json",j=>j["Token"]="0"+j["Token"]))).Code);
    }

    // The pin is given in lower case, which the host's upper-case pin must still match.
    async Task<SslStream> Connect(){var c=Deployment.Load(Broker);var tcp=new TcpClient();await tcp.ConnectAsync("127.0.0.1",c.Port);return await Wire.Client(tcp.GetStream(),"localhost",c.ServerPin!.ToLowerInvariant(),default);}
    static async Task<Response> Send(Stream tls,Request request){await Wire.Write(tls,request,default);return await Wire.Read<Response>(tls,default);}

    [Fact]
    public async Task BytesReadBackOnlyOnTheConnectionThatOpenedTheHandle()
    {
        var token=Deployment.Load(Broker).Token;await using var first=await Connect();await using var second=await Connect();
        var handle=(await Send(first,new(1,1,token,1,0,0,null))).Result;Assert.True(handle>0);
        Assert.Equal(5,(await Send(first,new(1,2,token,3,handle,5,"hello"u8.ToArray()))).Result);
        // The second connection never opened this handle, so LabAdapter answers -1 without calling
        // the library. Its Id 1 is also accepted though the first connection used 1, which shows
        // Ids are checked per connection.
        Assert.Equal(-1,(await Send(second,new(1,1,token,5,handle,0,null))).Result);
        // Asking for 16 bytes returns only the 5 written, and Data is cut to that length.
        var read=await Send(first,new(1,3,token,4,handle,16,null));Assert.Equal(5,read.Result);Assert.Equal("hello"u8.ToArray(),read.Data);
    }

    [Fact]
    public async Task RepeatedIdOrUnknownOpEndsTheConnection()
    {
        var token=Deployment.Load(Broker).Token;
        await using var replay=await Connect();await Send(replay,new(1,7,token,5,0,0,null));
        // Reusing Id 7 makes the host drop the connection, so the next send fails with an
        // IOException or a subclass of it.
        await Assert.ThrowsAnyAsync<IOException>(()=>Send(replay,new(1,7,token,5,0,0,null)));
        await using var unknown=await Connect();
        // Op 9 is outside 1 to 5, and it ends the connection the same way.
        await Assert.ThrowsAnyAsync<IOException>(()=>Send(unknown,new(1,1,token,9,0,0,null)));
    }

    [Fact]
    public async Task FrameOfBadLengthIsRefused()
    {
        // Read little-endian, 0,0,0,64 is 1,073,741,824, which is above MaxFrame, and 0 is below
        // 1. The streams hold no body, so the length must be refused before any body is read.
        foreach(var length in new byte[][]{[0,0,0,0],[0,0,0,64]})await Assert.ThrowsAsync<InvalidDataException>(()=>Wire.Read<Response>(new MemoryStream(length),default));
    }
}
