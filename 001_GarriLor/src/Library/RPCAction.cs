/*
 * Wraps a delegate as a named, versioned RPC action. Json describes it to callers, and Invoke runs
 * it against a request's actionParams. Handler parameters are found by reflection.
 * GetActionParams, GetMandatoryParams and GetOptionalParams skip the reserved names props,
 * channel, method and encrypted. Invoke binds each parameter by name. The one named "method" gets
 * the method string, Sender-typed ones get the sender, and the rest are converted from the JSON.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Reflection;
namespace GarriLor.Library
{
    public class RPCAction
    {
        public string Name { get; }
        public string Version { get; }
        /// <summary>
        /// "orders" with version "v2" gives the key "orders-v2".
        /// </summary>
        public string Key { get { return Name + "-" + Version; } }
        public bool Chunked { get; }
        public string[] Methods { get;}
        /// <summary>
        /// The name of the handler the action runs.
        /// </summary>
        public string Method { get { return Function.Method.Name; } }

        private System.Delegate Function;

        public RPCAction(string name, System.Delegate function, bool group = false, string[] methods = null)
        {
            // "orders-v2" splits into name "orders" and version "v2". For "a-b-c" the version is
            // "b" and "c" is lost.
            if(name.Contains('-'))
            {
                var s = name.Split('-');
                this.Name = s[0];
                this.Version = s[1];
            }
            else
            {
                this.Name = name;
                this.Version = "v1";
            }
            this.Function = function;
            // The group flag is exposed as Chunked and appears under "chunked" in Json.
            this.Chunked = group;
            this.Methods = methods;
        }

        public RPCAction(string name, string version, System.Delegate function, bool group = false, string[] methods = null)
        {
            this.Name = name;
            this.Version = version;
            this.Function = function;
            this.Chunked = group;
            this.Methods = methods;
        }

        public string[] GetActionParams() 
        {
            System.Collections.Generic.List<string> paramName = new System.Collections.Generic.List<string>();
            ParameterInfo[] allFunctionParams = Function.Method.GetParameters();
            // A Sender parameter is not in this list, so it is reported among the action's params
            // unless its name is one of these.
            string[] excludeParams = { "props", "channel", "method", "encrypted" };
            foreach (ParameterInfo p in allFunctionParams)
            {
                if (excludeParams.Contains(p.Name)) continue;
                paramName.Add(p.Name);
            }
            return paramName.ToArray();
        }

        public string[] GetMandatoryParams()
        {
            System.Collections.Generic.List<string> paramName = new System.Collections.Generic.List<string>();
            ParameterInfo[] allFunctionParams = Function.Method.GetParameters();
            string[] excludeParams = { "props", "channel", "method", "encrypted" };
            foreach (ParameterInfo p in allFunctionParams)
            {

                if (excludeParams.Contains(p.Name)) continue;

                // IsOptional is true for parameters declared with a default value, so only those
                // without one count as mandatory.
                if (p.IsOptional) continue;
                paramName.Add(p.Name);
            }
            return paramName.ToArray();
        }

        public string[] GetOptionalParams() 
        {
            System.Collections.Generic.List<string> paramName = new System.Collections.Generic.List<string>();
            ParameterInfo[] allFunctionParams = Function.Method.GetParameters();
            string[] excludeParams = { "props","channel","method","encrypted" };
            foreach (ParameterInfo p in allFunctionParams)
            {
                if (excludeParams.Contains(p.Name)) continue;

                if (!p.IsOptional) continue;
                paramName.Add(p.Name);
            }
            return paramName.ToArray();
        }

        public JObject Json()
        {
            JObject jsonOutput = new JObject();

            jsonOutput.Add("name", this.Name);
            jsonOutput.Add("version", this.Version);
            jsonOutput.Add("action", this.Key);
            jsonOutput.Add("params", JArray.FromObject(this.GetActionParams()));
            // A null Methods is reported as an empty array rather than null.
            jsonOutput.Add("methods", this.Methods == null ? new JArray(): JArray.FromObject(this.Methods));
            jsonOutput.Add("chunked", this.Chunked);
            return jsonOutput;
        }

        public void Invoke(JObject actionParams, string method, Sender sender)
        {
            ParameterInfo[] functionParams = Function.Method.GetParameters();
            object[] param = new object[functionParams.Length];
            for (int i = 0; i < functionParams.Length; i++)
            {
                // This is matched by name alone and is checked before the Sender type, so a Sender
                // parameter named "method" receives the string.
                if (functionParams[i].Name.Equals("method"))
                {
                    param[i] = method;
                }
                else if (functionParams[i].ParameterType == typeof(Sender))
                {
                    param[i] = sender;
                }
                else
                {
                    try
                    {
                        // For a handler (string id, int count = 5, Sender s) and {"id":"x"}, the
                        // arguments become ["x", 5, sender].
                        param[i] = MessageReader.GetActionParam(actionParams, functionParams[i]);
                    }
                    catch (System.Exception e)
                    {
                        // A missing or unconvertible optional value falls back to its declared
                        // default. For a required one, the 417 error propagates.
                        if (functionParams[i].IsOptional)
                        {
                            param[i] = functionParams[i].DefaultValue;
                        }
                        else throw e;
                    }
                }
            }

            // Exceptions thrown inside the handler arrive wrapped in TargetInvocationException.
            Function.DynamicInvoke(param);
        }



    }
}
