using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ADBusinessLogic.Configurations;

/// <summary>
/// Newtonsoft.Json keeps the initializer value for any property missing from the JSON, so the
/// defaults below act as fallbacks. For example, GsTimeLimit 28800 seconds is 8 hours,
/// LdapHeartBeat 60000 ms is one minute and ResourceDataWriteFrequency 300 seconds is five minutes.
/// ConfigHash is never read from or written to the file, so it has to be set after loading.
/// EnforceDrivePathContainment is nullable so that null can mean "not configured", as opposed to
/// false.
/// </summary>
public class DorrivioConfig
{
    /// <summary>
    ///     What version is the DORRIVIO.
    /// </summary>
    public string DorrivioVersion { get; set; }
    /// <summary>
    ///     An integer representing the number of threads to use before limiting the
    ///     incoming and outgoing messages.
    /// </summary>
    public int MaxThreads { get; set; } = 100;
    /// <summary>
    /// These four settings keep their defaults (15, 9, 5, true) when the file leaves them out.
    /// </summary>
    public int MinuteFrame { get; set; } = 15;
    public int GetUserTimeout { get; set; } = 9;
    public int SqlCacheThreshold { get; set; } = 5;
    public bool UpdateUserInfoInDB { get; set; } = true;
    /// <summary>
    ///     Which host is the sql database on.
    /// </summary>
    public string DbHost { get; set; }
    /// <summary>
    /// DbPort has no initializer, so it is 0 when the file omits it.
    /// </summary>
    public string DbUser { get; set; }
    public string DbPass { get; set; }
    public int DbPort { get; set; }
    public string DbName { get; set; }
    /// <summary>
    /// NTLM is the only flag in this group that defaults to true.
    /// </summary>
    public bool NTLM { get; set; } = true;
    /// <summary>
    /// The SSH fields have no defaults, and RequiresSshKey is false unless set.
    /// </summary>
    public string SshHost { get; set; }
    public string SshUser { get; set; }
    public string SshPass { get; set; }
    public bool RequiresSshKey { get; set; }
    public bool UseUpn { get; set; }
    /// <summary>
    ///     What is the ldap host to connect to.
    /// </summary>
    public string LdapDomain { get; set; }
    /// <summary>
    ///     What port is LDAP using.
    /// </summary>
    public int LdapPort { get; set; }
    /// <summary>
    ///     What path within the domain is being used to query.
    /// </summary>
    public string LdapPath { get; set; }
    /// <summary>
    ///     The user for the LDAP connection. Only includes
    ///     the username, not the domain.
    /// </summary>
    public string LdapUser { get; set; }
    /// <summary>
    ///     The password for the LDAP user.
    /// </summary>
    public string LdapPass { get; set; }
    /// <summary>
    /// WorkerThreads falls back to 0 when omitted, while Processes falls back to 2.
    /// </summary>
    public int WorkerThreads { get; set; }
    public int Processes { get; set; } = 2;
    /// <summary>
    /// Deactivated is false unless the file sets it.
    /// </summary>
    public bool Deactivated { get; set; }
    /// <summary>
    ///     How often to write SQL cache to database.
    /// </summary>
    public int SqlGroupCacheFrequency { get; set; } = 86400;
    /// <summary>
    ///     What times to run the delete user profile.
    /// </summary>
    public Dictionary<DayOfWeek, string> TimesToRun_DeleteUserprofileService { get; set; }
    /// <summary>
    ///     List of users from the user profiles service that we should NEVER delete.
    /// </summary>
    public string[] NamesToIgnoreFrom_DeleteUserprofileService { get; set; }
    /// <summary>
    ///     Set of dictionaries containing the drive letter, path, mount time,
    ///     and permissions we need to make for the user.
    /// </summary>
    public List<Dictionary<string, object>> Drives { get; set; }
    /// <summary>
    ///     A dictionary counting, how many active controllers exist per domain and which controllers exist on that domain.
    /// </summary>
    public Dictionary<string, List<string>> Domains { get; set; }
    /// <summary>
    ///     Methods that we can fully control
    /// </summary>
    public Dictionary<string, string> Methods { get; set; }
    /// <summary>
    /// LdapSsl is false by default, and LdapPort has no default, so both must be set together for
    /// SSL.
    /// </summary>
    public bool LdapSsl { get; set; }
    public bool UseGroupMappings { get; set; }
    /// <summary>
    ///     Time in MS for the LDAP Functions.
    /// </summary>
    public int LdapHeartBeat { get; set; } = 60000;
    /// <summary>
    ///     Whether or not we actually want to perform our LDAP HeartBeats.
    /// </summary>
    public bool CheckldapHeartBeat { get; set; } = true;
    /// <summary>
    ///     DriveCache Service Login Type.
    /// </summary>
    public int AdminLogonType { get; set; } = 3;
    /// <summary>
    ///     The number of logs to persist on disk. Default 5.
    /// </summary>
    public int MaxBackupLogs { get; set; } = 5;
    /// <summary>
    /// UseSqlCache defaults to false, even though SqlCacheTime and SqlCacheThreshold have defaults.
    /// </summary>
    public bool UseSqlCache { get; set; }
    /// <summary>
    ///     How often to write SQL cache (hh:mm).
    /// </summary>
    public string SqlCacheTime { get; set; } = "0:00";
    /// <summary>
    ///     The time (24 Hour) to automatically download the most recent DORRIVIO setup
    ///     and run it (assuming there is an update).
    /// </summary>
    public string AutoUpdateTime { get; set; } = "06:01";
    /// <summary>
    ///     This is the username for the cache write service, will be passed in via ABL
    /// </summary>
    public string DriveCacheUser { get; set; }
    /// <summary>
    ///     This is the password for the cache write service, will be passed in and encrypted via ABL
    /// </summary>
    public string DriveCachePass { get; set; }
    /// <summary>
    ///     This is the domain the drive cache user exists on, will be passed in via abl
    /// </summary>
    public string DriveCacheDomain { get; set; }
    /// <summary>
    ///     How often to write Resource Data. After gateway sends which resources to monitor
    ///     this writes them every x (default 300) seconds.
    /// </summary>
    public int ResourceDataWriteFrequency { get; set; } = 300;
    /// <summary>
    /// UseResPerfWriter defaults to false.
    /// </summary>
    public bool UseResPerfWriter { get; set; }
    /// <summary>
    ///     This is the hash of this config file, used to check if it changed for reloads.
    /// </summary>
    [JsonIgnore]
    public string ConfigHash { get; set; } = string.Empty;
    /// <summary>
    ///     Time in seconds to give the maximum amount of time the current request may run before terminating it.
    /// </summary>
    public int GsTimeLimit { get; set; } = 28800;
    /// <summary>
    ///     The max number of search results we want in our query.
    /// </summary>
    public int MaxResults { get; set; } = 100;
    /// <summary>
    ///     This is a nullable bool property for the path enforement config for the drive cache
    /// </summary>
    public bool? EnforceDrivePathContainment { get; set; }
    /// <summary>
    ///     The Sentry DSN errors are reported to. Empty reports nothing.
    /// </summary>
    public string SentryDSN { get; set; }
}
