using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace GarriLor.Library
{
    /// <summary>
    /// Builds the reply for one request; the event subscriber reads Data and does the actual
    /// publishing.
    /// </summary>
    public class Sender
    {
        internal JObject Data { get; private set; }
        internal bool IsEncrypted { get; private set; }
        internal IBasicProperties BasicProperties { get; private set; }

        internal event EventHandler<System.EventArgs> SendData;
        internal Sender(IBasicProperties basicProperties, bool isEncrypted)
        {
            this.BasicProperties = basicProperties;
            this.IsEncrypted = isEncrypted;
        }

        /// <summary>
        /// The reply waits for the request's acknowledgement before it is raised, so it is never
        /// sent ahead of the ack. Any failure is replaced by a generic exception, hiding the inner
        /// one.
        /// </summary>
        public void Send(string action, int status, object resultObj)
        {
            JToken jToken = JToken.FromObject(resultObj);
            this.Data = new JObject();
            this.Data.Add("action", action);
            this.Data.Add("status", status);
            this.Data.Add("response", jToken);

            try
            {
                AcknowledgementHandler.WaitUntilAcknowledgement(BasicProperties.CorrelationId);
                this.SendData?.Invoke(this, new EventArgs());
            }
            catch
            {
                throw new System.Exception("Error sending message. Please check logs.");
            }    
        }
        
    }
}
