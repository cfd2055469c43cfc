namespace Tunnel2.Protocol.Mux;

public enum MuxChunkKind
{
    Data,
    End,
    Abort
}
