using Newtonsoft.Json;
using System.Collections.Generic;

namespace ADBusinessLogic.Configurations;

/// <summary>
/// Flat field set holding, in camelCase, values that also appear in DorrivioConfig and RpcConfig.
/// </summary>
public class LegacyConfig
{
    public string dorrivioVersion;
    public int gsTimeLimit;
    public string url;
    public string defaultUser;
    public string defaultPass;
    public string defaultVhost;
    public string userGuid;
    public string passGuid;
    public string tmsUrl;
    public int tmsPort;
    public bool qosEnabled;
    public int workerThreads;
    public int maxResults;
    public string pairingCode;
    public int tenantId;
    public int buildingId;
    public string dbHost;
    public string dbUser;
    public string dbPass;
    public int dbPort;
    public string dbName;
    public string sshHost;
    public string sshUser;
    public string sshPass;
    public bool requiresSshKey;
    /// <summary>
    /// Unlike RpcConfig, encKeys has no built-in default here and stays null when absent.
    /// </summary>
    public Dictionary<string, string> encKeys;
    public bool useUpn;
    public string ldapDomain;
    public int ldapPort;
    public string ldapPath;
    public string ldapUser;
    public string ldapPass;
    public bool deactivated;
    /// <summary>
    /// Defaults to 2, the same as DorrivioConfig.Processes.
    /// </summary>
    public int processes = 2;
    /// <summary>
    /// Set of dictionaries containing the drive letter, path, mount time,
    /// and permissions we need to make for the user.
    /// </summary>
    public List<Dictionary<string, object>> drives;
    /// <summary>
    /// A dictionary counting, how many active controllers exist per domain and which controllers exist on that domain.
    /// </summary>
    public Dictionary<string, List<string>> domains;
    /// <summary>
    /// Methods that we can fully control
    /// </summary>
    public Dictionary<string, string> methods;
    /// <summary>
    /// The certificate expiry is kept as a string, in the form that RpcConfig passes on.
    /// </summary>
    public string certExpireDate;
    public string certHash;
    public string proxyHost;
    public int proxyPort;
    public string proxyUser;
    public string proxyPass;
}
