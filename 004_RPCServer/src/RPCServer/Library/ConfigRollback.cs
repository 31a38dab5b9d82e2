/*
 * Keeps a JSON service config usable when LDAP heartbeats show its credentials refused. It does
 * this with files next to the config: a .good copy of the last config that passed, a .failed copy
 * of credentials that were replaced, and an empty .rolledforward marker once those credentials
 * have been put back once. After each heartbeat, AfterHeartbeat either records the tested config
 * as good or calls TryRestore, which restores the good credentials, rolls forward to the kept ones
 * or swaps back, as the pure Transition table decides. Nothing is changed unless the disk still
 * matches the tested config apart from install fields. RecordPassed, TryRestore, Forget and
 * WriteLocked run under a named mutex shared by every process using the same config path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RPCServer.Library
{
    // rolledforward has no body: its presence is the state.
    internal sealed class ConfigRollback
    {
        /// <summary>
        /// Each suffix is appended to the full config path, so the sidecar files sit beside the
        /// config and follow it if configFile returns another path.
        /// </summary>
        public const string GoodSuffix = ".good";
        public const string FailedSuffix = ".failed";
        public const string RolledForwardSuffix = ".rolledforward";

        /// <summary>
        /// These start the error lines TryRestore logs, so a restore or swap back can be told apart
        /// from a roll forward when searching logs.
        /// </summary>
        public const string RollbackLogPrefix = "CONFIG ROLLBACK:";
        public const string RollForwardLogPrefix = "CONFIG ROLL FORWARD:";
        public static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// configFile is called on every use, so sidecar paths and the mutex name are always
        /// derived from the path it returns at that moment.
        /// </summary>
        private readonly Func<string> configFile;
        private readonly Func<string, JObject> load;
        private readonly Action<string, JObject> save;
        /// <summary>
        /// installFields are ignored when checking that the disk still holds the tested config;
        /// credentialFields are the only fields ever compared or copied between configs.
        /// </summary>
        private readonly string[] installFields;
        private readonly string[] credentialFields;
        private readonly TimeSpan lockTimeout;
        private readonly Action<string> info, warn, error;

        public ConfigRollback(
            Func<string> configFile,
            Func<string, JObject> load,
            Action<string, JObject> save,
            string[] installFields,
            string[] credentialFields,
            TimeSpan lockTimeout,
            Action<string> info,
            Action<string> warn,
            Action<string> error)
        {
            this.configFile = configFile;
            this.load = load;
            this.save = save;
            this.installFields = installFields;
            this.credentialFields = credentialFields;
            this.lockTimeout = lockTimeout;
            this.info = info;
            this.warn = warn;
            this.error = error;
        }

        /// <summary>
        /// Result of TryRestore; Failed stays the result when the lock was not obtained or the
        /// locked body threw, because Locked logs the exception instead of passing it on.
        /// </summary>
        public enum Outcome
        {
            NoGoodConfig,
            CredentialsUnchanged,
            NotChecked,
            DiskChanged,
            Restored,
            RolledForward,
            SwappedBack,
            Failed
        }

        /// <summary>
        /// Untested comes from Judge when no domain controller was counted; AfterHeartbeat has no
        /// case for it and does nothing.
        /// </summary>
        public enum HeartbeatVerdict
        {
            Passed,
            Failed,
            Rejected,
            Untested,
        }

        /// <summary>
        /// KeptState derives this from files: None means no .failed file, Untried means .failed
        /// without the marker, Tried means the .rolledforward marker exists.
        /// </summary>
        public enum Kept { None, Untried, Tried }

        public enum RollbackEvent
        {
            GoodRefused,
            KeptRefused,
            OtherRefused,
            PassedSameCredentials,
            PassedOtherCredentials,
            PassedGoodUnreadable,
            SavedKeptCredentials,
            SavedOtherCredentials,
            Forgotten
        }

        public enum RollbackStep { None, RollForward, SwapBack, Restore }

        /// <summary>
        /// A pure table with no file access; callers apply the new state through MoveKept and carry
        /// out the step. Example: Untried plus GoodRefused gives Tried with RollForward, and a
        /// second GoodRefused in Tried gives no step, so kept credentials are tried at most once
        /// until saved again. Events without a case keep the state.
        /// </summary>
        public static (Kept next, RollbackStep step) Transition(Kept state, RollbackEvent ev)
        {
            switch (ev)
            {
                case RollbackEvent.GoodRefused:
                    return state == Kept.Untried
                        ? (Kept.Tried, RollbackStep.RollForward)
                        : (state, RollbackStep.None);

                case RollbackEvent.KeptRefused:
                    return (Kept.Tried, RollbackStep.SwapBack);

                case RollbackEvent.OtherRefused:
                    return (Kept.Untried, RollbackStep.Restore);

                case RollbackEvent.PassedOtherCredentials:
                case RollbackEvent.Forgotten:
                    return (Kept.None, RollbackStep.None);

                // With no readable good file to compare against, a Tried marker survives so kept
                // credentials are still not retried; any other state drops the kept copy.
                case RollbackEvent.PassedGoodUnreadable:
                    return (state == Kept.Tried ? state : Kept.None, RollbackStep.None);

                // Saving the kept credentials again clears the marker, giving them one more
                // rollback and roll forward.
                case RollbackEvent.SavedKeptCredentials:
                    return (Kept.Untried, RollbackStep.None);

                default:
                    return (state, RollbackStep.None);
            }
        }

        /// <summary>
        /// Passes if at least one controller was healthy: 3 total with 2 unhealthy passes; 3 of 3
        /// unhealthy is Rejected if any rejected, else Failed.
        /// </summary>
        public static HeartbeatVerdict Judge(int totalDCs, int unhealthyDCs, int rejectedDCs)
        {
            if (totalDCs == 0) return HeartbeatVerdict.Untested;
            if (unhealthyDCs < totalDCs) return HeartbeatVerdict.Passed;
            return rejectedDCs > 0 ? HeartbeatVerdict.Rejected : HeartbeatVerdict.Failed;
        }

        public static Exception LdapConnectionFailure(Exception cause)
        {
            return new Exception($"412:Unable to make LDAP connection.", cause);
        }

        /// <summary>
        /// Checks the exception and each inner exception, so a refusal wrapped by
        /// LdapConnectionFailure or another layer is still found.
        /// </summary>
        public static bool IsCredentialRejection(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
                if (current.HResult == unchecked((int)0x8007052E) ||
                    current.Message.Contains("The user name or password is incorrect."))
                    return true;
            return false;
        }

        /// <summary>
        /// Called after a passed heartbeat; testedConfig is the config the heartbeat ran with and
        /// must not be null.
        /// </summary>
        public void RecordPassed(Func<JObject> testedConfig)
        {
            Locked("save the last good dorrivio config", () =>
            {
                var required = Required(testedConfig());
                // The disk was changed after the test, so the tested config no longer describes
                // what runs and is not recorded.
                if (!SameSettings(load(configFile()), required)) return;

                var good = LoadGoodOrNull();
                // Already recorded: no rewrite and no change to the kept files.
                if (good != null && SameSettings(good, required)) return;

                ReplaceFile(GoodFile, required);

                // Passing with credentials other than the good ones makes any kept failed copy
                // stale, so Transition drops it.
                var ev = good == null
                    ? RollbackEvent.PassedGoodUnreadable
                    : SameCredentials(good, required)
                        ? RollbackEvent.PassedSameCredentials
                        : RollbackEvent.PassedOtherCredentials;
                var state = KeptState();
                MoveKept(state, Transition(state, ev).next);

                info("Saved the running dorrivio config as the last config that passed an LDAP heartbeat.");
            });
        }

        /// <summary>
        /// Returns Failed when the lock was not obtained or any step threw.
        /// </summary>
        public Outcome TryRestore(Func<JObject> testedConfig)
        {
            var outcome = Outcome.Failed;
            Locked("restore the last good dorrivio credentials", () =>
            {
                if (!File.Exists(GoodFile))
                {
                    outcome = Outcome.NoGoodConfig;
                    return;
                }

                var required = Required(testedConfig());
                if (!SameSettings(load(configFile()), required))
                {
                    outcome = Outcome.DiskChanged;
                    return;
                }

                var good = load(GoodFile);
                JObject failed = null;
                RollbackEvent ev;
                var state = KeptState();

                // The refused credentials are already the last good ones, so the only candidate
                // left is the kept failed copy.
                if (SameCredentials(good, required))
                {
                    ev = RollbackEvent.GoodRefused;
                    if (state == Kept.Untried)
                    {
                        failed = LoadFailedOrNull();
                        // A missing, unreadable or identical kept copy gives nothing to roll
                        // forward to, so the state is treated as None and the outcome becomes
                        // CredentialsUnchanged.
                        if (failed == null || SameCredentials(failed, required)) state = Kept.None;
                    }
                }
                else
                {
                    // The kept copy is only loaded in Tried; in Untried or None, failed stays null
                    // and any refusal of non-good credentials becomes OtherRefused.
                    if (state == Kept.Tried) failed = LoadFailedOrNull();
                    ev = failed != null && SameCredentials(failed, required)
                        ? RollbackEvent.KeptRefused
                        : RollbackEvent.OtherRefused;
                }

                // Example: state Tried and the running credentials equal the kept copy gives
                // KeptRefused, so SwapBack puts the good credentials back and the marker stays.
                var step = Transition(state, ev);

                if (step.step == RollbackStep.RollForward)
                {
                    RollForward(required, failed, state, step.next);
                    outcome = Outcome.RolledForward;
                }
                else if (step.step == RollbackStep.SwapBack)
                {
                    SwapBack(required, good);
                    outcome = Outcome.SwappedBack;
                }
                else if (step.step == RollbackStep.None) outcome = Outcome.CredentialsUnchanged;
                else
                {
                    // The refused config overwrites .failed before its credentials are replaced,
                    // so they can be rolled forward to after a later refusal of the good ones.
                    var kept = KeepFailedCopy();
                    // If the copy failed, the state is left alone and any older .failed stays as
                    // it was.
                    if (kept) MoveKept(state, step.next,
                        "the failed config just kept will not be rolled forward");
                    // Only credential fields come from the good copy; every other running setting
                    // is kept.
                    ReplaceFile(configFile(), WithCredentialsOf(required, good));
                    error($"{RollbackLogPrefix} no domain controller accepted the dorrivio config's credentials and at least " +
                        $"one refused them; they are not the credentials that last passed a heartbeat. Restored the " +
                        $"credentials that last passed" +
                        $"{(kept ? $"; the failed config is kept as {Path.GetFileName(configFile())}{FailedSuffix}" : "")}. " +
                        $"Changed fields: {string.Join(", ", ChangedCredentials(required, good))}");
                    outcome = Outcome.Restored;
                }
            });
            return outcome;
        }

        /// <summary>
        /// The marker is written before the config, so a crash after the config is written cannot
        /// leave the kept credentials marked as untried.
        /// </summary>
        private void RollForward(JObject running, JObject failed, Kept state, Kept next)
        {
            MoveKept(state, next);
            try
            {
                ReplaceFile(configFile(), WithCredentialsOf(running, failed));
            }
            catch
            {
                // Writing the config failed, so the marker is removed again and the exception
                // reaches Locked, which logs it.
                MoveKept(next, state, "the copy in dorrivio.conf.failed will not be rolled forward");
                throw;
            }
            error($"{RollForwardLogPrefix} no domain controller accepted the credentials a rollback restored and at " +
                $"least one refused them. Put back the credentials from {Path.GetFileName(FailedFile)}; the last good " +
                $"config is kept. Changed fields: {string.Join(", ", ChangedCredentials(running, failed))}");
        }

        /// <summary>
        /// The marker and .failed are left in place, so the newer credentials are not tried again
        /// until CredentialsSaved clears the marker.
        /// </summary>
        private void SwapBack(JObject running, JObject good)
        {
            ReplaceFile(configFile(), WithCredentialsOf(running, good));
            error($"{RollbackLogPrefix} no domain controller accepted the credentials a roll forward put back and at " +
                $"least one refused them, so neither set works. Restored the credentials that last passed; the newer " +
                $"ones stay in {Path.GetFileName(FailedFile)} but are not tried again, so save the credentials again to use " +
                $"them. Changed fields: {string.Join(", ", ChangedCredentials(running, good))}");
        }

        /// <summary>
        /// Returns the credential fields that the disk now holds and memory does not, with the
        /// disk's values, or null when nothing should be kept.
        /// </summary>
        public JObject DiskCredentialsToKeep(
            JObject inMemory,
            JObject lastRead,
            JObject onDisk,
            IEnumerable<string> credentialFieldsSet)
        {
            if (onDisk == null) return null;

            // The caller is setting credentials itself, so its values win.
            if (credentialFieldsSet.Intersect(credentialFields).Any()) return null;

            // Keeps disk values only when memory still has the credentials last read and the disk
            // has other ones.
            if (!SameCredentials(inMemory, lastRead) || SameCredentials(onDisk, lastRead)) return null;

            return new JObject(
                ChangedCredentials(inMemory, onDisk).Select(name => new JProperty(name, onDisk[name].DeepClone())));
        }

        /// <summary>
        /// restart is called after every Failed or Rejected verdict, after any rollback has been
        /// written.
        /// </summary>
        public void AfterHeartbeat(
            HeartbeatVerdict verdict,
            bool checksCredentials,
            Func<JObject> testedConfig,
            Action restart)
        {
            switch (verdict)
            {
                case HeartbeatVerdict.Passed:
                    if (checksCredentials) RecordPassed(testedConfig);
                    break;

                case HeartbeatVerdict.Failed:
                    info("No dorrivio config rollback before the heartbeat restart: no domain controller refused the " +
                        "credentials.");
                    restart();
                    break;

                case HeartbeatVerdict.Rejected:
                    // When credentials are not checked, no files are touched and the outcome is
                    // reported as NotChecked.
                    var outcome = checksCredentials ? TryRestore(testedConfig) : Outcome.NotChecked;
                    if (outcome == Outcome.CredentialsUnchanged)
                    {
                        var fallback = KeptState() == Kept.Tried && File.Exists(FailedFile)
                            ? $"other credentials are kept in {Path.GetFileName(FailedFile)} but are not tried again; " +
                                "save the credentials again to use them"
                            : "there are no other credentials left to use";
                        error("No domain controller accepted the dorrivio credentials that last passed a heartbeat and " +
                            $"at least one refused them; {fallback}. Check the LDAP service account in AD: a wrong " +
                            "password and an expired, locked or disabled account all look the same here.");
                    }
                    else if (outcome != Outcome.Restored && outcome != Outcome.RolledForward &&
                             outcome != Outcome.SwappedBack)
                    {
                        info($"No dorrivio config rollback before the heartbeat restart ({outcome}).");
                    }

                    restart();
                    break;
            }
        }

        /// <summary>
        /// Runs without the lock; it only acts in Tried and only when the saved credentials equal
        /// the kept copy.
        /// </summary>
        public void CredentialsSaved(JObject saved)
        {
            var state = KeptState();
            if (state != Kept.Tried) return;

            var failed = LoadFailedOrNull();
            var ev = failed != null && SameCredentials(failed, saved)
                ? RollbackEvent.SavedKeptCredentials
                : RollbackEvent.SavedOtherCredentials;
            var next = Transition(state, ev).next;
            // Saving other credentials leaves the state as it is.
            if (next == state) return;

            if (MoveKept(state, next,
                $"the saved credentials will be swapped back after one refusal instead of getting a rollback and " +
                $"roll forward"))
                info($"The credentials kept in {Path.GetFileName(FailedFile)} were saved again; if they are refused, " +
                    $"they get one more rollback and roll forward.");
        }

        /// <summary>
        /// Clears the kept copy and marker first, then the good copy.
        /// </summary>
        public void Forget(string reason)
        {
            void drop()
            {
                var state = KeptState();
                MoveKept(state, Transition(state, RollbackEvent.Forgotten).next);
                if (File.Exists(GoodFile))
                {
                    File.Delete(GoodFile);
                    info($"{reason}; dropped the last good dorrivio config.");
                }
            }

            // Locked with writesWithoutLock returns false only when the lock was not obtained; the
            // drop then runs unlocked with its own error handling.
            if (Locked("drop the last good dorrivio config", drop, true)) return;

            try { drop(); }
            catch (Exception ex) { error($"Could not drop the last good dorrivio config: {ex.Message}"); }
        }

        /// <summary>
        /// write runs exactly once, under the lock if it can be obtained; an exception thrown
        /// inside the lock is logged and gives false.
        /// </summary>
        public bool WriteLocked(Func<bool> write)
        {
            var written = false;
            if (!Locked("write the dorrivio config", () => { written = write(); }, true))
                written = write();
            return written;
        }

        // True when the body ran, false when the lock could not be obtained.
        private bool Locked(string action, Action body, bool writesWithoutLock = false)
        {
            Mutex mutex;
            // Creating the named mutex can fail, for example on access rights; that counts as not
            // obtaining the lock.
            try { mutex = new Mutex(false, MutexName()); }
            catch (Exception ex) { Fallback(ex.Message); return false; }

            using (mutex)
            {
                bool acquired;
                try { acquired = mutex.WaitOne(lockTimeout); }
                catch (AbandonedMutexException) { acquired = true; }

                if (!acquired) { Fallback($"timed out after {lockTimeout.TotalSeconds}s waiting for another worker"); return false; }

                // Body exceptions are logged and not rethrown, so true means the body ran, not
                // that it succeeded.
                try { body(); }
                catch (Exception ex) { error($"Could not {action}: {ex.Message}"); }
                finally { mutex.ReleaseMutex(); }
                return true;
            }

            // With writesWithoutLock the caller goes on unlocked after a warning; otherwise the
            // action is reported as not done.
            void Fallback(string reason)
            {
                if (writesWithoutLock)
                {
                    warn($"Could not lock the dorrivio config ({reason}); continuing to {action} without the lock.");
                    return;
                }

                error($"Could not {action}: {reason}.");
            }
        }

        /// <summary>
        /// A null result later makes Required throw inside the lock, so the rollback is logged as
        /// failed instead of acting on nothing.
        /// </summary>
        public JObject Snapshot(Func<JObject> read)
        {
            try { return read(); }
            catch (Exception ex)
            {
                warn("Could not read the running dorrivio config for the heartbeat rollback: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Changes config in place and returns the same object; a missing or non-object field
        /// leaves it untouched.
        /// </summary>
        public static JObject WithLowerCaseKeys(JObject config, string field)
        {
            if (!(config[field] is JObject map)) return config;
            config[field] = new JObject(map.Properties().Select(p => new JProperty(p.Name.ToLower(), p.Value)));
            return config;
        }

        private static JObject Required(JObject config)
        {
            return config ?? throw new InvalidOperationException("the running dorrivio config could not be read");
        }

        private bool SameSettings(JObject a, JObject b)
        {
            // Both sides are cloned before removing install fields, so the callers' objects are
            // not changed.
            return JToken.DeepEquals(WithoutInstallFields(a), WithoutInstallFields(b));
        }

        private JObject WithoutInstallFields(JObject config)
        {
            var copy = (JObject)config.DeepClone();
            foreach (var field in installFields) copy.Remove(field);
            return copy;
        }

        private bool SameCredentials(JObject a, JObject b)
        {
            // A field missing from both configs counts as equal; missing from only one counts as
            // changed.
            return credentialFields.All(name => JToken.DeepEquals(a[name], b[name]));
        }

        /// <summary>
        /// Each credential field is taken from source, or removed when source lacks it, so no
        /// running credential survives.
        /// </summary>
        private JObject WithCredentialsOf(JObject running, JObject source)
        {
            var copy = (JObject)running.DeepClone();
            foreach (var name in credentialFields)
            {
                copy.Remove(name);
                if (source[name] != null) copy[name] = source[name].DeepClone();
            }
            return copy;
        }

        private string[] ChangedCredentials(JObject a, JObject b)
        {
            return credentialFields.Where(name => !JToken.DeepEquals(a[name], b[name])).ToArray();
        }

        private JObject LoadGoodOrNull()
        {
            if (!File.Exists(GoodFile)) return null;
            try { return load(GoodFile); }
            catch (Exception ex)
            {
                warn($"The last good dorrivio config could not be read and will be replaced: {ex.Message}");
                return null;
            }
        }

        private Kept KeptState()
        {
            // The marker is checked first, so it means Tried even if .failed has gone.
            if (File.Exists(RolledForwardFile)) return Kept.Tried;
            return File.Exists(FailedFile) ? Kept.Untried : Kept.None;
        }

        /// <summary>
        /// Returns false only when deleting the marker fails; the consequence text is then logged.
        /// </summary>
        private bool MoveKept(Kept from, Kept to, string consequence = null)
        {
            if (to == from) return true;

            if (to == Kept.None) { DropKept(); return true; }

            if (from == Kept.Untried && to == Kept.Tried)
            {
                File.WriteAllText(RolledForwardFile, "");
                return true;
            }

            // Tried to Untried deletes the marker; None to Untried needs no file change because
            // .failed written by the caller already defines it.
            return from != Kept.Tried || to != Kept.Untried || TryDelete(RolledForwardFile, consequence);
        }

        private void DropKept()
        {
            if (File.Exists(FailedFile)) File.Delete(FailedFile);
            if (File.Exists(RolledForwardFile)) File.Delete(RolledForwardFile);
        }

        private JObject LoadFailedOrNull()
        {
            if (!File.Exists(FailedFile)) return null;
            try { return load(FailedFile); }
            catch (Exception ex) { warn($"The failed dorrivio config could not be read and is ignored: {ex.Message}"); return null; }
        }

        private bool TryDelete(string path, string consequence)
        {
            try { File.Delete(path); return true; }
            catch (Exception ex) { error($"Could not delete {Path.GetFileName(path)}: {ex.Message}; {consequence}."); return false; }
        }

        /// <summary>
        /// The config is written to a .tmp file first, so a failed save leaves the old file whole;
        /// save errors still propagate.
        /// </summary>
        private void ReplaceFile(string path, JObject config)
        {
            var temp = path + ".tmp";
            try
            {
                save(temp, config);

                // File.Replace swaps an existing file in one step; Move is used when the target
                // does not exist yet.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception ex) { warn("Could not delete " + temp + ": " + ex.Message); }
            }
        }

        // A copy of the failed credentials, so they can be rolled forward to after a new
        // roll back.
        private bool KeepFailedCopy()
        {
            // Overwrites any older .failed with the refused config.
            try { File.Copy(configFile(), FailedFile, true); return true; }
            catch (Exception ex) { warn($"Could not keep a copy of the failed dorrivio config: {ex.Message}"); return false; }
        }

        /// <summary>
        /// Upper-cased full path hashed with SHA-256; the first 8 bytes give 16 hex characters, so
        /// all processes using the same path, in any case, share one mutex.
        /// </summary>
        private string MutexName()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(configFile()).ToUpperInvariant()));
                return "DorrivioConfigRollback-" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        private string GoodFile => configFile() + GoodSuffix;
        private string FailedFile => configFile() + FailedSuffix;
        private string RolledForwardFile => configFile() + RolledForwardSuffix;
    }
}
