/*
 * Runs both relay modes as separate processes on init folders, with the relay folder's host.json
 * as the relay's own config. The TCP test points a demo host and its probe at that relay in room
 * lab1. It checks that pairing works and that a wrong RelayToken is refused. The web test talks to
 * relay-web directly over WebSockets: it checks the health and upgrade answers, pairs a host with
 * a client and passes raw bytes both ways. It then stops the relay with SIGTERM through the kill
 * command.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using Xunit;

namespace RemoteDLL.Tests;

public class RelayTests
{
    [Fact]
    public async Task TcpRelayPairsHostWithProbeAndRefusesWrongRelayToken()
    {
        // The relay's port, certificate pin and RelayToken come from the relay folder's config,
        // and Init gave that config its own free port.
        var demo=await Deployment.Init("demo");var relay=await Deployment.Init("relay");var r=Deployment.Load(Path.Combine(relay,"host.json"));
        // Editing under the same name rewrites each demo config in place.
        foreach(var file in new[]{"host.json","broker.json"})Deployment.Edit(Path.Combine(demo,file),file,j=>{j["RelayHost"]="localhost";j["RelayPort"]=r.Port;j["RelayPin"]=r.ServerPin;j["RelayToken"]=r.RelayToken;j["Room"]="lab1";});
        using var relayProcess=Deployment.Start("relay",Path.Combine(relay,"host.json"));using var host=Deployment.Start("host",Path.Combine(demo,"host.json"));
        try
        {
            // The host joins its room only after it has started, so the first probe may come too early.
            var broker=Path.Combine(demo,"broker.json");var ok=await Deployment.Run("probe",broker);
            // Up to 20 retries, 250 ms apart, give the host a few seconds to join its room.
            for(var i=0;i<20&&ok.Code!=0;i++){await Task.Delay(250);ok=await Deployment.Run("probe",broker);}
            Assert.True(ok.Code==0,ok.Output);
            // The host waits in the room again as soon as it is paired, so only the token can refuse this probe.
            Assert.Equal(1,(await Deployment.Run("probe",Deployment.Edit(broker,"wrong-relay-token.json",j=>j["RelayToken"]="0"+j["RelayToken"]))).Code);
        }finally{relayProcess.Kill(true);host.Kill(true);}
    }

    [Fact]
    public async Task WebRelayPairsWebSocketsAndStopsOnSigterm()
    {
        var config=Path.Combine(await Deployment.Init("relay"),"host.json");var c=Deployment.Load(config);
        using var process=Deployment.Start("relay-web",config);
        using var http=new HttpClient{BaseAddress=new($"http://127.0.0.1:{c.Port}")};
        // A plain GET on /relay carries no WebSocket handshake, so the relay answers 426.
        Assert.Contains("\"ok\"",await http.GetStringAsync("/health"));Assert.Equal(426,(int)(await http.GetAsync("/relay")).StatusCode);
        async Task<Stream> Join(string role)
        {
            var ws=new ClientWebSocket();await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{c.Port}/relay"),default);
            // Wire.Write sends the RelayHello as a single binary message, and it is the first
            // frame each side sends.
            var stream=WebSocketStream.Create(ws,WebSocketMessageType.Binary,true);await Wire.Write(stream,new RelayHello(1,role,"lab1",c.RelayToken),default);return stream;
        }
        await using(var host=await Join("host"))
        {
            await Task.Delay(500);await using var client=await Join("client");
            // Each side gets a RelayReady frame once paired. After it, the 4-byte writes below
            // pass through unframed in both directions.
            Assert.True((await Wire.Read<RelayReady>(host,default)).Ready);Assert.True((await Wire.Read<RelayReady>(client,default)).Ready);
            var buffer=new byte[4];
            await host.WriteAsync("ping"u8.ToArray());await client.ReadExactlyAsync(buffer);Assert.Equal("ping"u8.ToArray(),buffer);
            await client.WriteAsync("pong"u8.ToArray());await host.ReadExactlyAsync(buffer);Assert.Equal("pong"u8.ToArray(),buffer);
        }
        // A Config with only RelayUrl set, leaving Room and RelayToken empty, is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(()=>WebRelay.Connect(new Config{RelayUrl=$"ws://127.0.0.1:{c.Port}/relay"},"host",default));
        Process.Start("kill",["-TERM",process.Id.ToString()]).WaitForExit();
        // The relay must stop within 20 seconds and exit with 0.
        Assert.True(process.WaitForExit(20_000));Assert.Equal(0,process.ExitCode);
    }
}
