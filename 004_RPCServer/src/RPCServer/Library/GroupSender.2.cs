using Newtonsoft.Json.Linq;
using GarriLor.Library;
using System.Collections.Generic;
using System.Timers;

namespace RPCServer.Library
{

    public class GroupSender<T> : ChunkSender
    {
        public Dictionary<string, string> current;
        public List<Dictionary<string, string>> groupsOfCurrent;

        private bool chunkedResponse = false;

        public List<T> groupsToSend = new List<T>();


        public List<string> visited = new List<string>();
        public Queue<Dictionary<string, string>> groupsToCheck = new Queue<Dictionary<string, string>>();

        private string propertyName;

        public GroupSender(Sender msgSender, string propName = "guids")
        {

            sender = msgSender;
            propertyName = propName;

            timer.Interval = 3000;

            if (msgSender != null)
            {
                timer.Elapsed += ((sender, e) =>
                {
                    lock (groupsToSend)
                    {
                        timer.Interval = 1000;
                        chunkedResponse = true;
                        ThresholdReached(groupsToSend);
                        groupsToSend.Clear();
                    }
                });
            }
        }

        public JObject End()
        {
            JObject obj = new JObject();
            timer.Stop();

            // In case we had chunking enabled when fetching groupMemebrs
            if (chunkedResponse)
            {
                lock (groupsToSend)
                {
                    ThresholdReached(groupsToSend);
                    groupsToSend.Clear();

                    JObject response = JObject.FromObject(Done());
                    obj.Add("action", "done");
                    obj.Add("status", 200);
                    obj.Add("response", response);
                }
            }
            else
            {



                lock (groupsToSend)
                {
                    JArray listOfGuids = JArray.FromObject(groupsToSend);
                    JObject response = new JObject();

                    response.Add(propertyName, listOfGuids);
                    obj.Add("action", "response");
                    obj.Add("status", 200);
                    obj.Add("response", response);
                }
            }

            return obj;
        }
    }
}
