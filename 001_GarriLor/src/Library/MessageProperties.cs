/*
 * Holds a message's correlation id and reply-to address, either copied from RabbitMQ basic
 * properties or set directly when there is no broker message.
 */
using RabbitMQ.Client;

namespace GarriLor.Library
{
    public class MessageProperties
    {
        public string CorrelationId { get; set; }
        public string ReplyTo { get; set; }
        public MessageProperties()
        {
        }
        public MessageProperties(IBasicProperties basicProperties)
        {
            CorrelationId = basicProperties.CorrelationId;
            ReplyTo = basicProperties.ReplyTo;
        }
    }
}
