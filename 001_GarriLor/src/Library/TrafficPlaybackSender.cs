/*
 * Playback counterpart of the broker sender. It builds the same action, status and response object
 * and raises SendData so the playback handler can log it. It reports elapsed time through JobDone,
 * except after chunk messages.
 */
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace GarriLor.Library { 
public class TrafficPlayBackSender : Sender
{
    
    internal TrafficPlayBackSender(MessageProperties messageProperties,bool isEncrypted) : base(messageProperties, isEncrypted)
    {

    }
    public override void Send(string action, int status, object resultObj)
    {
        var result = JToken.FromObject(resultObj);
        Data = new JObject();
        Data.Add("action", action);
        Data.Add("status", status);
        Data.Add("response", result);
        try
        {
            OnSendData(new EventArgs());
            if (action.ToLower() != "chunk") {
                timer.Stop();
                OnJobDone(new SenderSentEventArgs(status, timer.ElapsedMilliseconds));
                }
        }
        catch
        {
            timer.Stop();
            OnJobDone(new SenderSentEventArgs(status, timer.ElapsedMilliseconds));
            // Timing is reported first, and then this message takes the place of the original
            // exception for callers.
            throw new Exception("Error in traffic playback.  Please check logs.");
        }
    }
}
}
