/*
 * Describes the options a queue is declared with. MakeMap turns the optional ones into the
 * argument table a RabbitMQ queue declaration takes. Exclusive, Durable and AutoDelete are plain
 * flags and are not part of that table. MakeMap reads the properties by reflection and keeps only
 * those that are set and have a known "x-" argument name. For example, MessageTTL = 60000 and
 * Durable = true give the single entry "x-message-ttl" → 60000.
 */
using System.Collections.Generic;

namespace GarriLor.Configs
{
    public class QueueAssertion
    {
        public bool Exclusive { get; set; }
        public bool Durable { get; set; }
        public bool AutoDelete { get; set; }
        public int? MessageTTL { get; set; }
        public int? Expires { get; set; }
        public int? MaxQueueLength { get; set; }
        public int? MaxLengthBytes { get; set; }
        public int? MaxPriority { get; set; }
        public int? NumConsumers { get; set; }
        public string Overflow { get; set; }
        public string QueueMode { get; set; }
        public string DeadLetterExchange { get; set; }
        public string DeadLetterRoutingKey { get; set; }

        /// <summary>
        /// The defaults are exclusive false, durable false and autoDelete true. A queue built with
        /// no arguments is therefore deleted once its last consumer goes away, and its map is
        /// empty.
        /// </summary>
        public QueueAssertion(bool exculsive=false, bool durable=false, bool autoDelete=true, int? messageTTL = null, int? expires = null, int? maxQueueLength = null, int? maxLengthBytes = null, int? numConsumers = null, string overflow = null, string queueMode = null, int? maxPriority = null, string deadLetterExchange = null, string deadLetterRoutingKey = null)
        {
            this.Exclusive = exculsive;
            this.Durable = durable;
            this.AutoDelete = autoDelete;
            this.MessageTTL = messageTTL;
            this.Expires = expires;
            this.MaxQueueLength = maxQueueLength;
            this.MaxLengthBytes = maxLengthBytes;
            this.NumConsumers = numConsumers;
            this.Overflow = overflow;
            this.QueueMode = queueMode;
            this.MaxPriority = maxPriority;
            this.DeadLetterExchange = deadLetterExchange;
            this.DeadLetterRoutingKey = deadLetterRoutingKey;
        }
        public Dictionary<string, object> MakeMap()
        {
            Dictionary<string, object> additionalParams = new Dictionary<string, object>();
            // Walks every public property, including the three bool flags and NumConsumers. They
            // reach the switch but fall to the default case.
            var properties = this.GetType().GetProperties();
            foreach (var property in properties)
            {
                var value = property.GetValue(this, null);
                // Unset nullable values are skipped, so the broker never receives an argument the
                // caller did not choose. The bool flags are never null and are dropped later by
                // the switch.
                if (value == null) continue;

                string propertyName = property.Name;
                switch (propertyName)
                {

                    case nameof(MessageTTL):
                        // Each property name is visited once, so Add never meets a duplicate key.
                        additionalParams.Add("x-message-ttl", value); break;
                    case nameof(Expires):
                        additionalParams.Add("x-expires", value); break;
                    case nameof(MaxQueueLength):
                        additionalParams.Add("x-max-length", value); break;
                    case nameof(MaxLengthBytes):
                        additionalParams.Add("x-max-length-bytes", value); break;
                    case nameof(MaxPriority):
                        additionalParams.Add("x-max-priority", value); break;
                    case nameof(Overflow):
                        // String values such as Overflow and QueueMode are passed through as
                        // given. Any check on them is left to the broker.
                        additionalParams.Add("x-overflow", value); break;
                    case nameof(QueueMode):
                        additionalParams.Add("x-queue-mode", value); break;
                    case nameof(DeadLetterExchange):
                        additionalParams.Add("x-dead-letter-exchange", value); break;
                    case nameof(DeadLetterRoutingKey):
                        additionalParams.Add("x-dead-letter-routing-key", value); break;
                    // Exclusive, Durable, AutoDelete and NumConsumers end here, so none of them
                    // appear in the map.
                    default: continue;
                }

            }
            return additionalParams;
        }
    }
}
