// Stand-in, for hosts other than Windows, for the NamedPipeServerStream members that the
// launcher's bridge calls; mono refuses a PipeSecurity, so each call goes on to mono's own
// server stream, made without it.
extern alias Pipes;

namespace System.IO.Pipes {
    internal sealed class NamedPipeServerStream : IDisposable {
        private readonly Pipes::System.IO.Pipes.NamedPipeServerStream pipe;
        internal NamedPipeServerStream(string name,PipeDirection direction,int instances,PipeTransmissionMode mode,PipeOptions options,int inSize,int outSize,PipeSecurity security) { pipe=new Pipes::System.IO.Pipes.NamedPipeServerStream(name,direction,instances,mode,options,inSize,outSize); }
        internal void WaitForConnection() { pipe.WaitForConnection(); }
        internal int ReadByte() { return pipe.ReadByte(); }
        internal void WriteByte(byte value) { pipe.WriteByte(value); }
        internal void Flush() { pipe.Flush(); }
        internal void Disconnect() { pipe.Disconnect(); }
        public void Dispose() { pipe.Dispose(); }
    }
}
