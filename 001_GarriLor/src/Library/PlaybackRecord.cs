/*
 * Parses one recorded traffic line. The line holds pipe-separated timestamp, elapsed time,
 * correlation id, action, version and method, followed by the parameters as JSON.
 */
using Newtonsoft.Json.Linq;

namespace GarriLor.Library { 
public class PlaybackRecord
{
    public DateTime Timestamp;
    public long ElapsedTime;
    public string CorrelationId, ActionName, version, method;
    public JObject ActionParam;

    public PlaybackRecord(string line)
    {
        // The split stops at 7 parts, so pipes inside the JSON payload stay in the last field.
        var arr = line.Split('|', 7);
        Timestamp = DateTime.Parse(arr[0]);
        ElapsedTime = long.Parse(arr[1]);
        CorrelationId = arr[2];
        ActionName = arr[3];
        version = arr[4];
        method = arr[5];
        ActionParam = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(arr[6]);
    }
}
}
