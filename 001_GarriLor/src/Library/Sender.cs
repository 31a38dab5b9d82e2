/*
 * Carries the reply path for one request, built from the incoming AMQP properties. Send wraps a
 * result as {action, status, response} and stores it in Data. It then waits, through
 * AcknowledgementHandler, for the request's correlation id before raising the internal SendData
 * event. JobDone is raised only through OnJobDone. The stopwatch starts when the sender is
 * constructed.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace GarriLor.Library
{
    public class Sender
    {
        internal JObject Data { get; set; }
        internal bool IsEncrypted { get; private set; }
        internal IBasicProperties BasicProperties { get; private set; }
        internal MessageProperties MessageProperty { get; private set; }
        public string CorrelationId { get { return MessageProperty.CorrelationId; } }
        /// <summary>
        /// Milliseconds since the request reached this sender.
        /// </summary>
        public long TimeElapsed { get { return timer.ElapsedMilliseconds; } }
        protected System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

        internal event EventHandler<System.EventArgs> SendData;
        public event EventHandler<SenderSentEventArgs> JobDone;
        /// <summary>
        /// Only this constructor keeps the raw properties. Senders built from MessageProperties
        /// leave BasicProperties null.
        /// </summary>
        internal Sender(IBasicProperties basicProperties, bool isEncrypted) : this(new MessageProperties(basicProperties), isEncrypted)
        {
            this.BasicProperties = basicProperties;
        }

        internal Sender(MessageProperties messageProperties, bool isEncrypted)
        {
            this.MessageProperty = messageProperties;
            this.IsEncrypted = isEncrypted;
        }

        /// <summary>
        /// Holds the reply back until the previous one of this request is acknowledged.
        /// </summary>
        protected void OnSendData(EventArgs e)
        {
            // A missing acknowledgement throws after ten seconds, and SendData is then not raised.
            AcknowledgementHandler.WaitUntilAcknowledgement(CorrelationId);
            this.SendData?.Invoke(this, e);
        }

        protected void OnJobDone(SenderSentEventArgs e)
        {
            this.JobDone?.Invoke(this, e);
        }

        public virtual void Send(string action, int status, object resultObj)
        {
            JToken jToken = JToken.FromObject(resultObj);
            this.Data = new JObject();
            // Data is replaced before sending, so it keeps the last attempted reply even when
            // sending fails.
            this.Data.Add("action", action);
            this.Data.Add("status", status);
            this.Data.Add("response", jToken);

            try
            {
                OnSendData(new EventArgs());
            }
            catch
            {
                // Any failure, including an acknowledgement timeout or an exception from a
                // SendData handler, is replaced by this generic message, and the original
                // exception is not kept.
                throw new System.Exception("Error sending message. Please check logs.");
            }    
        }
        
    }
}
