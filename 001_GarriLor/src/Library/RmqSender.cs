/*
 * Packs an action result into a JSON object with action, status and response, then raises SendData
 * so a subscriber can publish it, and reports the elapsed time through JobDone.
 */
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;



namespace GarriLor.Library
{
    public class RMQSender : Sender
    {
        internal RMQSender(IBasicProperties basicProperties, bool isEncrypted) : base(basicProperties, isEncrypted)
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
                // Chunk messages leave the timer running, so the reported time covers the whole
                // chunked reply up to its final message.
                if (action.ToLower() != "chunk") {
                    timer.Stop();
                    OnJobDone(new SenderSentEventArgs(status, timer.ElapsedMilliseconds)); }
             }
            catch
            {
                // On failure the time is still reported before a generic exception takes the
                // original's place.
                timer.Stop();
                OnJobDone(new SenderSentEventArgs(status, timer.ElapsedMilliseconds));
                throw new Exception("Error sending message. Please check logs.");
            }
        }
    }
}
