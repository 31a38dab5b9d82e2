/*
 * Collects items of type T and sends them through a Sender. When a Sender is given, a timer
 * flushes the collected items as chunks, first after 3 seconds and then every second. End produces
 * the final reply: a "done" summary if any chunk was sent, otherwise one response that carries
 * everything under propertyName.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using GarriLor.Library;
using Newtonsoft.Json.Linq;

namespace RPCServer.Library
{
    public class GroupSender<T> : ChunkSender
    {
        /// <summary>
        /// This list is locked by both the timer handler and End, which serialises flushing with
        /// the final reply.
        /// </summary>
        public List<T> groupsToSend = new List<T>();
        public List<string> visited = new List<string>();
        public Queue<Dictionary<string, string>> groupsToCheck = new Queue<Dictionary<string, string>>();
        public Dictionary<string, string> current;
        public List<Dictionary<string, string>> groupsOfCurrent;
        private bool chunkedResponse = false;
        private string propertyName;
        public GroupSender(Sender msgSender, string propName= "guids")
        {
            sender = msgSender;
            propertyName= propName;
            timer.Interval=3000;

            if (msgSender != null)
            {
                timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
                {
                    lock (groupsToSend)
                    {
                        // After the first flush, later flushes come every second, and
                        // chunkedResponse tells End that the client has already received chunks.
                        timer.Interval = 1000;
                        chunkedResponse = true;
                        ThresholdReached(groupsToSend);
                        groupsToSend.Clear();                       
                    }
                };
            }
        }

        public JObject End()
        {
            var response = new JObject();
            // The timer is stopped before the final flush, so no further timer flush starts after
            // End takes the lock.
            timer.Stop();

            lock(groupsToSend){
                if (chunkedResponse)
                {
                    ThresholdReached(groupsToSend);
                    groupsToSend.Clear();
                     var status = JObject.FromObject(Done());
                    response.Add("action", "done");
                    response.Add("status", 200);
                    response.Add("response", status);                 
                }
                else
                {
                    // No chunk was ever sent, so every item goes out in a single response. For
                    // example, with the default name the response is {"guids": [...]}.
                    JArray jArray = JArray.FromObject(groupsToSend);
                    JObject final = new JObject();
                    final.Add(propertyName, jArray);
                    response.Add("action", "response");
                    response.Add("status", 200);
                    response.Add("response", final);
                }
            }

            return response;
        }
    }
}
