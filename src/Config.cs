using System.Text.Json.Serialization;

namespace RemoteDLL;

// The JSON settings of every mode, read and written with System.Text.Json's defaults so that the
// property names are the JSON names. The defaults let init's output run unchanged on one machine:
// the host listens on loopback and the broker reaches it as "localhost", the certificate's name.
internal sealed class Config
{
    public string Bind{get;set;}="127.0.0.1";
    public int Port{get;set;}=47000;
    public string? Host{get;set;}="localhost";
    public string Pipe{get;set;}="RemoteDLL.LabDevice";
    public string Certificate{get;set;}="";
    public string CertificatePassword{get;set;}="";
    public string? ServerPin{get;set;}="";
    public string Token{get;set;}="";
    public string Library{get;set;}="";
    public string RelayToken{get;set;}="";
    public string RelayHost{get;set;}="";
    public int RelayPort{get;set;}=47001;
    public string RelayPin{get;set;}="";
    public string RelayUrl{get;set;}="";
    public string Room{get;set;}="";
    public int MaxConnections{get;set;}=16;
    public int TimeoutMs{get;set;}=15000;
    [JsonIgnore]public bool UsesRelay=>RelayUrl!=""||RelayHost!="";

    // Only what holds in every mode is checked here; each mode checks its own settings where it
    // uses them.
    public void Validate()
    {
        if(Port is<1 or>65535||RelayPort is<1 or>65535)throw new ArgumentException("Port and RelayPort must be 1-65535");
        if(MaxConnections<1||TimeoutMs<1)throw new ArgumentException("MaxConnections and TimeoutMs must be at least 1");
    }
}
