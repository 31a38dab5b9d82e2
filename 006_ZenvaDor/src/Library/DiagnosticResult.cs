/*
 * Collects diagnostic messages into four JSON buckets, success, warning, failure and info, each
 * mapping a message key to a string value. Add, Remove and Update pick the bucket by an exact
 * lowercase type string and throw on any other value. Stringify lowercases its argument before
 * choosing a bucket. The mutating methods, Stringify's enumeration and merge all take the
 * instance's private lock, so checks running on different threads can write into one shared
 * result. merge folds other results into this one, holding this lock and then each source's lock
 * in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ZenvaDor.Library
{
    public class DiagnosticResult
    {
        /// <summary>
        /// The buckets are public, so code that changes them directly does not take the lock used
        /// by the methods below.
        /// </summary>
        public JObject Success;
        public JObject Warning;
        public JObject Failure;
        public JObject Info;
        /// <summary>
        /// Per-instance lock object. merge also takes the _gate of every result it reads from.
        /// </summary>
        private readonly object _gate = new object();

        public DiagnosticResult()
        {
            Success = new JObject();
            Warning = new JObject();
            Failure = new JObject();
            Info = new JObject();
        }

        /// <summary>
        /// Stores the given objects as the buckets, not copies, so later calls to Add write into
        /// the caller's JObjects. A null argument makes the matching bucket unusable.
        /// </summary>
        public DiagnosticResult(JObject success, JObject warning, JObject failure, JObject info)
        {
            Success = success;
            Warning = warning;
            Failure = failure;
            Info = info;
        }

        /// <summary>
        /// JObject.Add throws if the key is already in that bucket, so adding the same key twice
        /// fails; use Update for entries that may repeat. The type match is case-sensitive, so
        /// "Failure" reaches the default branch and throws.
        /// </summary>
        public void Add(string type, string key, string value)
        {
            lock (_gate)
            {
                switch (type)
                {
                    case "success":
                        Success.Add(key, value);
                        break;
                    case "warning":
                        Warning.Add(key, value);
                        break;
                    case "failure":
                        Failure.Add(key, value);
                        break;
                    case "info":
                        Info.Add(key, value);
                        break;
                    default:
                        throw new Exception($"Failed to add to DiagnosticResult with type: {type}, key: {key}, value:{value}");
                }
            }
        }

        /// <summary>
        /// Removing a key that is not present changes nothing. The bool that JObject.Remove returns
        /// is discarded.
        /// </summary>
        public void Remove(string type, string key)
        {
            lock (_gate)
            {
                switch (type)
                {
                    case "success":
                        this.Success.Remove(key);
                        break;
                    case "warning":
                        this.Warning.Remove(key);
                        break;
                    case "failure":
                        this.Failure.Remove(key);
                        break;
                    case "info":
                        this.Info.Remove(key);
                        break;
                    default:
                        throw new Exception("Failed to remove from DiagnosticResult with type: " + type + ", key: " + key);
                }
            }
        }

        /// <summary>
        /// Works as an upsert: it replaces the value when the key exists and adds it otherwise, so
        /// repeated calls with one key never throw. FirewallHelp relies on this to keep a single
        /// note however many checks fail.
        /// </summary>
        public void Update(string type, string key, string value)
        {
            lock (_gate)
            {
                switch (type)
                {
                    case "success":
                        if (Success.ContainsKey(key))
                            Success[key] = value;
                        else
                            Success.Add(key, value);
                        break;
                    case "warning":
                        if (Warning.ContainsKey(key))
                            Warning[key] = value;
                        else
                            Warning.Add(key, value);
                        break;
                    case "failure":
                        if (Failure.ContainsKey(key))
                            Failure[key] = value;
                        else
                            Failure.Add(key, value);
                        break;
                    case "info":
                        if (Info.ContainsKey(key))
                            Info[key] = value;
                        else
                            Info.Add(key, value);
                        break;
                    default:
                        throw new Exception($"Failed to update DiagnosticResult with type: {type}, key: {key}, value:{value}");
                }
            }
        }

        /// <summary>
        /// Returns one line per entry in insertion order. Each line holds only the value; keys are
        /// dropped.
        /// </summary>
        public StringBuilder Stringify(string type)
        {
            type = type.ToLower();

            var sb = new StringBuilder();
            JObject res = null;
            switch (type)
            {
                case "success":
                    res = this.Success;
                    break;
                case "warning":
                    res = this.Warning;
                    break;
                case "failure":
                    res = this.Failure;
                    break;
                case "info":
                    res = this.Info;
                    break;
                default:
                    throw new Exception("Failed to stringify DiagnosticResult with type: " + type);
            }

            lock (_gate)
            {
                foreach (var pair in res) sb.AppendLine(pair.Value.ToString());
            }

            return sb;
        }

        /// <summary>
        /// JObject.Merge copies every property of each source bucket into the matching bucket here,
        /// and a key already present takes the later source's value. It returns this for chaining,
        /// and an empty array leaves the result unchanged.
        /// </summary>
        public DiagnosticResult merge(DiagnosticResult[] result)
        {
            lock (_gate)
            {
                foreach (DiagnosticResult diagnosticResult in result)
                {
                    lock (diagnosticResult._gate)
                    {
                        this.Success.Merge(diagnosticResult.Success);
                        this.Warning.Merge(diagnosticResult.Warning);
                        this.Failure.Merge(diagnosticResult.Failure);
                        this.Info.Merge(diagnosticResult.Info);
                    }
                }
            }

            return this;
        }
    }
}
