using System.Runtime.InteropServices;

namespace RemoteDLL;

// Loads the vendor's LabDevice library named by Config.Library and maps the five request ops onto
// its exports.
internal sealed class LabAdapter:IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int HandleCall(int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]delegate int BufferCall(int handle,[In,Out]byte[] buffer,int count);

    readonly IntPtr library;readonly HandleCall open,close,status;readonly BufferCall write,read;
    // The library is not assumed to be thread-safe, so native calls run one at a time across all
    // connections.
    readonly SemaphoreSlim gate=new(1,1);

    public LabAdapter(Config c)
    {
        library=NativeLibrary.Load(c.Library);
        try
        {
            open=Bind<HandleCall>("LabOpen");close=Bind<HandleCall>("LabClose");status=Bind<HandleCall>("LabStatus");
            write=Bind<BufferCall>("LabWrite");read=Bind<BufferCall>("LabRead");
        }catch{NativeLibrary.Free(library);throw;}
    }
    T Bind<T>(string name) where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name));

    public async Task<Response> Call(Request r,HashSet<int> handles)
    {
        if(r.Op is<1 or>5||r.Count is<0 or>65536)throw new InvalidDataException("Invalid op or count");
        // A connection may use only the handles it opened itself.
        if(r.Op!=1&&!handles.Contains(r.Handle))return new Response(1,r.Id,-1,null);
        await gate.WaitAsync();
        try
        {
            switch(r.Op)
            {
                case 1:{var handle=open(r.Handle);if(handle>0)handles.Add(handle);return new Response(1,r.Id,handle,null);}
                case 2:handles.Remove(r.Handle);return new Response(1,r.Id,close(r.Handle),null);
                case 3:{var data=r.Data??[];return new Response(1,r.Id,write(r.Handle,data,data.Length),null);}
                case 4:{var buffer=new byte[r.Count];var n=read(r.Handle,buffer,r.Count);return new Response(1,r.Id,n,n>0?buffer[..n]:null);}
                default:return new Response(1,r.Id,status(r.Handle),null);
            }
        }finally{gate.Release();}
    }

    public async Task Cleanup(HashSet<int> handles)
    {
        await gate.WaitAsync();
        try{foreach(var handle in handles)close(handle);handles.Clear();}finally{gate.Release();}
    }

    public void Dispose(){NativeLibrary.Free(library);gate.Dispose();}
}
