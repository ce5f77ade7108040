// Stand-in for a streaming plugin: it streams a local file named by the request, and counts the
// chunks each client was sent through the heartbeats.
using System;
using System.Collections.Generic;
using System.IO;
using StreamTv2;
using TvControl;
using TvLibrary.Log;

namespace FilePlugin
{
    public class FileService : IWebService
    {
        private readonly Dictionary<string, int> chunks = new Dictionary<string, int>();

        public string Name { get { return "file"; } }

        public void Initialize(IController controller)
        {}

        /// <summary>
        /// Streams the file named by the query's "file" value, with the type in its "mime" value.
        /// </summary>
        public ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime)
        {
            media = null;
            mime = details.Query["mime"];
            string file = details.Query["file"];
            if (String.IsNullOrEmpty(file))
                return ErrorCode.InternalError;
            if (!File.Exists(file))
                return ErrorCode.NotFound;

            media = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            lock (chunks)
                chunks[clientId] = 0;
            return ErrorCode.Successful;
        }

        public bool HeatbeatRequired(string clientId)
        {
            return true;
        }

        public void HeartBeat(string clientId)
        {
            lock (chunks)
            {
                int sent;
                chunks.TryGetValue(clientId, out sent);
                chunks[clientId] = sent + 1;
            }
        }

        public void ClientDisconnected(string clientId)
        {
            lock (chunks)
            {
                int sent;
                chunks.TryGetValue(clientId, out sent);
                chunks.Remove(clientId);
                Log.Debug("FilePlugin: client {0} was sent {1} chunks", clientId, sent);
            }
        }

        public int BufferSize(string clientId)
        {
            return 65536;
        }
    }
}
