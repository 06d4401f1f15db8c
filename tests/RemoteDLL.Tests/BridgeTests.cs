using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace RemoteDLL.Tests;

// A loopback socket pair stands in for the broker's named pipe, which exists only on Windows.
public class BridgeTests(HostFixture fixture):IClassFixture<HostFixture>
{
    static async Task<(int Result,string Text)> Call(Stream pipe,int op,int handle,int count,byte[]? payload=null)
    {
        var header=new byte[16];BinaryPrimitives.WriteInt32LittleEndian(header,1);BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4),op);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8),handle);BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12),count);
        await pipe.WriteAsync(header);if(payload!=null)await pipe.WriteAsync(payload);
        var prefix=new byte[8];await pipe.ReadExactlyAsync(prefix);var data=new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(4))];await pipe.ReadExactlyAsync(data);
        return (BinaryPrimitives.ReadInt32LittleEndian(prefix),Encoding.ASCII.GetString(data));
    }

    [Fact]
    public async Task BridgeForwardsPipeCallsToHostAndEndsOnBadMagic()
    {
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();using var proxy=new TcpClient();
        await proxy.ConnectAsync(IPAddress.Loopback,((IPEndPoint)listener.LocalEndpoint).Port);var broker=await listener.AcceptTcpClientAsync();listener.Stop();
        // As Broker does with its pipe, the socket closes when Bridge ends, so a dropped session fails the next call.
        var bridge=Task.Run(async()=>{using(broker)await Program.Bridge(broker.GetStream(),Deployment.Load(Path.Combine(fixture.Dir,"broker.json")));});var pipe=proxy.GetStream();
        var (handle,_)=await Call(pipe,1,0,0);Assert.True(handle>0);
        // An idle pipe client keeps its session and handle past the host's TimeoutMs.
        await Task.Delay(3000);
        Assert.Equal(11,(await Call(pipe,3,handle,11,"hello world"u8.ToArray())).Result);
        Assert.Equal(11,(await Call(pipe,5,handle,0)).Result);
        Assert.Equal((5,"hello"),await Call(pipe,4,handle,5));
        Assert.Equal((6," world"),await Call(pipe,4,handle,16));
        Assert.Equal(0,(await Call(pipe,2,handle,0)).Result);
        await pipe.WriteAsync(new byte[16]);await Assert.ThrowsAsync<InvalidDataException>(()=>bridge);
    }
}
