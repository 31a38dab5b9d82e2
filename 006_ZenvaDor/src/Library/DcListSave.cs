using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenvaDor.Library
{
    public static class DcListSave
    {
        /// <summary>
        /// Returns true only when send yields exactly "Success". If send throws or any other reply
        /// comes back, setList sees next and then saved again.
        /// </summary>
        public static async Task<bool> Send(
            Dictionary<string, List<string>> saved,
            Dictionary<string, List<string>> next,
            Action<Dictionary<string, List<string>>> setList,
            Func<Task<string>> send,
            Action writeLocal,
            Action<string> log)
        {
            // Optimistic: show the new list while the request is in flight.
            setList(next);

            string response;
            try
            {
                response = await send();
            }
            catch (Exception e)
            {
                // Auth-Apis never processed it; don't leave the UI claiming we did.
                setList(saved);
                log("Failed to DCPage.Submit() : " + e.ToString());
                return false;
            }

            if (response != "Success")
            {
                setList(saved);
                log("Error from registerConfig: " + response);
                return false;
            }

            // Auth-Apis has the list. Local-file trouble must not mask
            // that the server-side registration succeeded.
            try
            {
                // A failed local write is only logged; the result stays true because the server
                // already holds the list.
                writeLocal();
            }
            catch (Exception e)
            {
                log("Auth-Apis accepted the DC list; failed to write the local config: " + e.ToString());
            }
            return true;
        }
    }
}
