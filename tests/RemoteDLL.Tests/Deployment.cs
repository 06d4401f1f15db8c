using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace RemoteDLL.Tests;

// Runs the built program as a user starts it, on folders that its own init makes.
static class Deployment
{
    static ProcessStartInfo Info(string[] args)
    {
        var info=new ProcessStartInfo("dotnet"){RedirectStandardOutput=true,RedirectStandardError=true};
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory,"RemoteDLL.dll"));foreach(var a in args)info.ArgumentList.Add(a);return info;
    }

    public static async Task<(int Code,string Output)> Run(params string[] args)
    {
        using var p=Process.Start(Info(args))!;var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync(new CancellationTokenSource(60_000).Token);return (p.ExitCode,await output+await error);
    }

    // Starts a mode that runs until it is stopped, and returns once it prints its first line.
    public static Process Start(params string[] args)
    {
        var p=Process.Start(Info(args))!;p.ErrorDataReceived+=(_,_)=>{};p.BeginErrorReadLine();
        Assert.NotNull(p.StandardOutput.ReadLine());return p;
    }

    // An init folder with the LabDevice stand-in beside host.json and a free loopback port in both
    // configs.
    public static async Task<string> Init(string name)
    {
        var dir=Path.Combine(Path.GetTempPath(),"RemoteDLL-"+Guid.NewGuid().ToString("N"),name);
        Assert.Equal(0,(await Run("init",dir)).Code);
        File.Copy(Path.Combine(AppContext.BaseDirectory,"LabDevice.dll"),Path.Combine(dir,"LabDevice.dll"));
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();var port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
        foreach(var file in new[]{"host.json","broker.json"})Edit(Path.Combine(dir,file),file,j=>j["Port"]=port);
        return dir;
    }

    // Writes a changed copy of a config beside it, under the name given, and returns its path.
    public static string Edit(string path,string name,Action<JsonObject> edit)
    {
        var json=JsonNode.Parse(File.ReadAllText(path))!.AsObject();edit(json);
        var target=Path.Combine(Path.GetDirectoryName(path)!,name);File.WriteAllText(target,json.ToJsonString());return target;
    }

    public static Config Load(string path)=>JsonSerializer.Deserialize<Config>(File.ReadAllText(path))!;
}
