using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace RPCServer.Library
{
    /// <summary>
    /// Every reply ends with a "done" message with status 200 and the chunk count. This holds even
    /// after a 400 or 404 response.
    /// </summary>
    internal static class LogFileReply
    {
        // Standard getLog terminal reply shape.
        internal static void SendFile(string path, Func<string,int> streamFile, Action<string,int,object> send)
        {
            // streamFile returns how many chunks it sent; a missing file counts as 0 chunks.
            var chunks = StreamOr404(path, streamFile, send);
            send("done", 200, ChunkCount(chunks));
        }

        // getLogByName: the client asks for a log by exact name, so the
        // name is confined to the base path (bare file name, resolved
        // location directly inside the folder) before it is used.
        // Rejected and not-found names are answered with a proper
        // terminal status.
        internal static void SendByName(
            string basePath,
            string logName,
            Func<string,int> streamFile,
            Action<string> warn,
            Action<string,int,object> send)
        {
            int chunks;
            if (LogFilePath.TryResolve(basePath, logName, out var logPath))
            {
                chunks = StreamOr404(logPath, streamFile, send);
            }
            else
            {
                // The raw name goes through ForLog so control characters cannot split or forge log
                // lines.
                warn("getLogByName rejected a log name that is not a bare " +
                     "file name: " + LogFilePath.ForLog(logName));
                send("response", 400, new JObject { { "message", "Invalid log name." } });
                chunks = 0;
            }
            // The done status stays 200. A rejection is conveyed by the preceding 400 response and
            // a chunk count of 0.
            send("done", 200, ChunkCount(chunks));
        }

        private static int StreamOr404(string path, Func<string,int> streamFile, Action<string,int,object> send)
        {
            if (!File.Exists(path))
            {
                send("response", 404, new JObject { { "message", "File not found." } });
                return 0;
            }

            return streamFile(path);
        }

        private static Dictionary<string,int> ChunkCount(int chunks)
            => new Dictionary<string,int> { { "chunks", chunks } };
    }
}
