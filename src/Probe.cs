using System.Net.Sockets;

namespace RemoteDLL;

// Checks a deployment end to end from any operating system: it reaches the host as the broker's
// Bridge does and runs open, status and close on channel 0.
internal static class Probe
{
    public static async Task Run(Config c,CancellationToken ct)
    {
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(c.TimeoutMs);
        using var tcp=new TcpClient();Stream transport;
        if(c.UsesRelay)transport=await Relay.Connect(c,"client",deadline.Token);
        else{await tcp.ConnectAsync(c.Host!,c.Port,deadline.Token);transport=tcp.GetStream();}
        await using var tls=await Wire.Client(transport,c.Host!,c.ServerPin!,deadline.Token);long id=0;
        async Task<int> Send(int op,int handle)
        {
            await Wire.Write(tls,new Request(1,++id,c.Token,op,handle,0,null),deadline.Token);
            var response=await Wire.Read<Response>(tls,deadline.Token);
            if(response.Version!=1||response.Id!=id)throw new InvalidDataException("Invalid response");
            return response.Result;
        }
        var handle=await Send(1,0);if(handle<=0)throw new IOException($"LabOpen failed with {handle}");
        var status=await Send(5,handle);var closed=await Send(2,handle);
        Console.WriteLine($"Probe ok: open {handle}, status {status}, close {closed}");
    }
}
