/*
 * Replays recorded action calls against the registered action table without a broker. Each call
 * resolves an action by name and version, then runs it with a TrafficPlayBackSender. The sender's
 * SendData event writes the produced reply to a response log, keyed by correlation id. Unknown
 * actions get an error reply that is logged the same way, and a flag turns all response logging
 * off.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace GarriLor.Library { 
public class TrafficPlaybackHandler
{
    private ILog _logger;
    private readonly Dictionary<string, RPCAction> _functions;
    private string ResponseLogFile;
    private bool ignoreWritingResponse = false;
    public TrafficPlaybackHandler(Dictionary<string, RPCAction> functions, bool ignoreWritingResponse, string ResponseLogFile, ILog log)
    {
        _logger =log;
        _functions = functions;
        this.ignoreWritingResponse = ignoreWritingResponse;
        this.ResponseLogFile = ResponseLogFile;
    }
    public void PlaybackAction(string action, JObject actionParams,string method,string version, MessageProperties basicProperties, bool isEncrypted)
    {
        _logger?.LogDebug($"Executing Playback function " + action + ".");
        RPCAction rPCAction;
        // An empty version or v1p0 maps to the -v1 entry: action report with no version looks up
        // report-v1, while version v2 looks up report-v2.
        string fName = (string.IsNullOrEmpty(version) || version == "v1p0") ? action + "-v1" : action + "-" + version;
        if (_functions.TryGetValue(fName, out rPCAction))
        {
            TrafficPlayBackSender sender = new TrafficPlayBackSender(basicProperties, isEncrypted);
            sender.SendData += Sender_SendData;
            rPCAction.Invoke(actionParams,method, sender);
        }
        else
        {
            LogResponse(basicProperties, HelperFunctions.Error(new Exception("404:Action '" + action + "' not found.")));
        }

    }
        public void PlaybackAction(PlaybackRecord playbackRecord, bool isEncrypted)
        {
            _logger?.LogDebug($"Executing Playback function " + playbackRecord.ActionName + ".");
            RPCAction rPCAction;
            string fName = (string.IsNullOrEmpty(playbackRecord.version) || playbackRecord.version == "v1p0") ? playbackRecord.ActionName + "-v1" : playbackRecord.ActionName + "-" + playbackRecord.version;
            // Only the correlation id is set, since a recorded line carries no reply-to address.
            MessageProperties messageProperties = new MessageProperties { CorrelationId = playbackRecord.CorrelationId };
            if (_functions.TryGetValue(fName, out rPCAction))
            {
                TrafficPlayBackSender sender = new TrafficPlayBackSender(messageProperties, isEncrypted);
                sender.SendData += Sender_SendData;
                rPCAction.Invoke(playbackRecord.ActionParam, playbackRecord.method, sender);
            }
            else
            {
                LogResponse(messageProperties, HelperFunctions.Error(new Exception("404:Action '" + playbackRecord.ActionName + "' not found.")));
            }
        }
        private void Sender_SendData(object obj, EventArgs e)
    {
        TrafficPlayBackSender playbackSender = obj as TrafficPlayBackSender;
        // The sender is cast with as, so this handler expects only TrafficPlayBackSender instances
        // to raise the event.
        _logger?.LogDebug($"{playbackSender.CorrelationId}|{playbackSender.TimeElapsed}|Data ready to be sent. SendData event triggered.");

            try
            {
            // A failed write is caught and logged here, so the exception does not travel back into
            // the action that called Send.
            LogResponse(playbackSender.MessageProperty, playbackSender.Data);
                _logger?.LogDebug($"{playbackSender.CorrelationId}|{playbackSender.TimeElapsed}|Data was sent successfully.");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"{playbackSender.CorrelationId}|{playbackSender.TimeElapsed}|Error sending data: " + ex.GetBaseException().Message + ".");
            }
        }
    private void LogResponse(MessageProperties messageProperties, JObject data)
    {
            if (ignoreWritingResponse) return;
        // A named system mutex serializes writes to the response file across threads and
        // processes. Each call opens its own handle to the same name.
        using (Mutex mutex = new Mutex(false, "Traffic_Playback_Handler_Log_Response"))
        {
            mutex.WaitOne();
            try
            {
                using (StreamWriter logWriter = System.IO.File.AppendText(ResponseLogFile))
                {
                    string cleanJson = JsonConvert.SerializeObject(data);
                    // Each line is the correlation id, a pipe, then the reply as JSON, so replies
                    // can be matched to recorded request lines by id.
                    logWriter.WriteLine(messageProperties.CorrelationId + "|"+cleanJson);


                }
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }


    }
}
}
