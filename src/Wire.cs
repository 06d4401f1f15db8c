using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace RemoteDLL;

// Framing and TLS shared by host, broker, probe and relays: each frame is a 4-byte little-endian
// length followed by that many bytes of UTF-8 JSON.
internal static class Wire
{
    // A read of 65,536 bytes is 87,384 characters of base64; the rest leaves room for the JSON
    // around it while still refusing a length that would make the peer allocate without bound.
    const int MaxFrame=128*1024;

    public static async Task<SslStream> Server(Stream inner,X509Certificate2 cert,CancellationToken ct)
    {
        var tls=new SslStream(inner,false);
        try{await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=cert},ct);return tls;}catch{await tls.DisposeAsync();throw;}
    }

    // The server is trusted only when the SHA-256 of its certificate's DER bytes equals the pin;
    // no chain is built, so a self-signed certificate serves.
    public static async Task<SslStream> Client(Stream inner,string host,string pin,CancellationToken ct)
    {
        var tls=new SslStream(inner,false);
        var options=new SslClientAuthenticationOptions{TargetHost=host,RemoteCertificateValidationCallback=(_,cert,_,_)=>cert!=null&&string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())),pin,StringComparison.OrdinalIgnoreCase)};
        try{await tls.AuthenticateAsClientAsync(options,ct);return tls;}catch{await tls.DisposeAsync();throw;}
    }

    public static async Task Write<T>(Stream stream,T value,CancellationToken ct)
    {
        // Length and body go out in one write, so a WebSocket stream sends the frame as one message.
        var body=JsonSerializer.SerializeToUtf8Bytes(value);var frame=new byte[4+body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame,body.Length);body.CopyTo(frame,4);
        await stream.WriteAsync(frame,ct);await stream.FlushAsync(ct);
    }

    public static async Task<T> Read<T>(Stream stream,CancellationToken ct)
    {
        var head=new byte[4];await stream.ReadExactlyAsync(head,ct);int length=BinaryPrimitives.ReadInt32LittleEndian(head);
        if(length<1||length>MaxFrame)throw new InvalidDataException("Invalid frame length");
        var body=new byte[length];await stream.ReadExactlyAsync(body,ct);
        return JsonSerializer.Deserialize<T>(body)??throw new InvalidDataException("Empty frame");
    }

    public static bool SecretEquals(string given,string expected)=>CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given),Encoding.UTF8.GetBytes(expected));
}
