/*
 * Defines what a plugin implements: a Name for registration, one-time Initialize, and Process,
 * which returns a stream and MIME type per client id. It also has per-client heartbeat,
 * buffer-size and disconnect callbacks.
 */
using System.IO;
using TvControl;

namespace StreamTv2
{
    public enum ErrorCode
    {
        Successful,
        InternalError,
        NotFound
    }

    public interface IWebService
    {
        string Name { get; }
        void Initialize(IController controller);
        ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime);
        bool HeatbeatRequired(string clientId);
        void HeartBeat(string clientId);
        void ClientDisconnected(string clientId);
        int BufferSize(string clientId);
    }
}
