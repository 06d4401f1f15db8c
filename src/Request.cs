namespace RemoteDLL;

// One call from a broker or probe to the host; Op is 1 open, 2 close, 3 write, 4 read, 5 status.
internal record Request(int Version,long Id,string? Token,int Op,int Handle,int Count,byte[]? Data);
