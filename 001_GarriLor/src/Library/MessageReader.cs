/*
 * Pulls the routing fields out of a request body and converts single handler arguments from JSON.
 * Missing "action" or "actionParams" raise "417:" errors, which HelperFunctions.Error turns into a
 * 417 reply. "method" and "version" are optional and fall back to an empty string.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace GarriLor.Library
{
    internal static class MessageReader
    {
        internal static void GetActionAndParams(JObject jsonBody, out string action, out JObject actionParams, out string method, out string version)
        {
            try
            {
                // A missing key makes GetValue return null, so ToString throws and the 417 error
                // is raised.
                action = jsonBody.GetValue("action").ToString();
            }
            catch
            {
                throw new Exception("417:Could not find 'action' parameter, or format is incorrect.");
            }

            try
            {
                // A missing key yields null without an exception, because casting null succeeds.
                // Only a value that is not an object throws here.
                actionParams = (JObject)jsonBody.GetValue("actionParams");
            }
            catch
            {
                throw new Exception("417:Could not find 'actionParams' parameter, or format is incorrect.");
            }
            try
            {
                method = jsonBody.GetValue("method").ToString();
            }
            catch
            {
                method = string.Empty;
            }
            try
            {
                version = jsonBody.GetValue("version").ToString();
            }
            catch
            {
                version = string.Empty;
            }
        }

        internal static object GetActionParam(JObject actionParams, ParameterInfo parameter)
        {
            try
            {
                // Fails with the 417 error when the name is absent, when actionParams is null, or
                // when the value cannot convert to the parameter's type.
                return actionParams.GetValue(parameter.Name).ToObject(parameter.ParameterType);
            }
            catch (Exception)
            {
                throw new Exception("417:Could not find '" + parameter.Name + "' parameter, or format is incorrect.");
            }
        }
    

    }
}
