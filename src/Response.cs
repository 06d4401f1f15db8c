namespace RemoteDLL;

// The host's answer to the request with the same Id; only a read carries Data.
internal record Response(int Version,long Id,int Result,byte[]? Data);
