/*
 * Builds the JSON error reply sent back for a failed request. It reads the "status:text" message
 * convention used by the exceptions thrown elsewhere in this library.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GarriLor.Library
{
    internal static class HelperFunctions
    {     

        internal static JObject Error(Exception e)
        {
            JObject jsonOutput = new JObject();
            JToken jsonResponse;
            try
            {
                // For "417:Missing id", part 0 gives status 417 and part 1 gives the text. Any
                // text after a second ':' is dropped.
                var errorCode = e.Message.Split(':');
                int statusCode = int.Parse(errorCode[0]);
                if (errorCode[1].Equals("The user name or password is incorrect."))
                {
                    statusCode = 401;
                }
                jsonResponse = new JValue(errorCode[1]);
                jsonOutput.Add("status", statusCode);
            }
            catch
            {
                jsonResponse = new JValue(e.Message);
                jsonOutput.Add("status", 500);
            }

            jsonOutput.Add("action", "response");
            jsonOutput.Add("response", jsonResponse);

            return jsonOutput;
        }

    }
}
