/*
 * Holds AMQP connection settings and turns them into AMQPConfig objects. GetRpcConfig layers an
 * optional JSON override file over the built-in defaults. GetDefaultAMQPConfig uses the shared
 * default credentials. GetSecuredAMQPConfig uses userGuid and passGuid plus the proxy and
 * certificate values, and falls back to the default config when userGuid is missing. Sharded URLs
 * are rotated through a static counter.
 */
using GarriLor.Configs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace ADBusinessLogic.Configurations;

public class RpcConfig
{
    public readonly string rpcConfigFile;
    /// <summary>
    /// Static, so the rotation position is shared by every RpcConfig instance in the process.
    /// </summary>
    private static int UrlIndex = 0;
    public List<string> ShardedRmqUrl;
    public string userGuid;
    public string passGuid;
    public bool isSiloed;
    public bool qosEnabled;
    public string pairingCode;
    public int tenantId;
    public int buildingId;
    public bool deactivated;
    public string certExpireDate;
    public string certHash;
    public string proxyHost;
    public int proxyPort;
    public string proxyUser;
    public string proxyPass;
    public string url = "rmq-prod.authservices.example";
    public string defaultUser = "unsecuredUser";
    public string defaultPass = "<default-amqp-password>";
    public string defaultVhost = "unsecured_vhost";
    public string tmsUrl = "https://auth.apis.example";
    public string selectorServiceUrl = "https://selector-service.apis.example/";
    public int tmsPort = 443;
    public Dictionary<string, string> encKeys = new Dictionary<string, string>
    {
        { "0", "<encryption-key-0>" },
        { "1", "<encryption-key-1>" },
        { "2", "<encryption-key-2>" },
        { "3", "<encryption-key-3>" }
    };

    public static RpcConfig GetRpcConfig(string OverrideFile)
    {
        var rpcConfig = new RpcConfig();

        try
        {
            if (File.Exists(OverrideFile))
            {
                using StreamReader reader = new StreamReader(OverrideFile);
                // Fields absent from the JSON keep their initializer values. A JSON null result
                // keeps the default instance, and any read or parse error is swallowed, also
                // leaving the defaults in place.
                rpcConfig = JsonConvert.DeserializeObject<RpcConfig>(reader.ReadToEnd()) ?? rpcConfig;
            }
        }
        catch (Exception)
        {
        }
        return rpcConfig;
    }

    private string GetRmqUrl()
    {
        string nextUrl = url; // initialize next url with default

        if (ShardedRmqUrl != null && ShardedRmqUrl.Count > 0)
        {
            // Round-robin: with three sharded URLs, successive calls pick indexes 0, 1, 2, 0 and
            // so on.
            nextUrl = ShardedRmqUrl[UrlIndex % ShardedRmqUrl.Count];
            UrlIndex = UrlIndex + 1;
        }

        // When url contains dev, url is returned, although the counter has already advanced.
        if (url.Contains("dev"))
            return url;
        else
            return nextUrl;
    }

    private string GetConnectionName()
    {
        // Tenant 42 on host HOST1 gives T42 - HOST1, while tenant 0 gives just the machine name.
        return (tenantId != 0 ? $"T{tenantId} - " : "") + Environment.MachineName;
    }

    public AMQPConfig GetDefaultAMQPConfig()
    {
        return new AMQPConfig(
            url: url,
            userName: defaultUser,
            password: defaultPass,
            virtualHost: defaultVhost,
            globalChannelCacheSize: 10,
            connectionName: GetConnectionName(),
            consumerGroupName: "open-auth-receiver"
        );
    }

    public AMQPConfig GetSecuredAMQPConfig(bool isSharded = true)
    {
        // A null, empty or one-character userGuid returns the default config instead.
        if (userGuid == null || userGuid.Length <= 1)
            return GetDefaultAMQPConfig();

        string adjustedUrl = isSharded ? GetRmqUrl() : url;
        return new AMQPConfig(
            url: adjustedUrl,
            userName: userGuid,
            password: passGuid,
            virtualHost: "/",
            null,
            60,
            globalChannelCacheSize: 10,
            connectionName: GetConnectionName(),
            proxyHost: proxyHost,
            proxyPort: proxyPort,
            proxyUserName: proxyUser,
            proxyPassword: proxyPass,
            expectedCertificateThumbprint: certHash,
            expectedCertificateExpirationDate: certExpireDate,
            consumerGroupName: "auth-receiver"
        );
    }
}
