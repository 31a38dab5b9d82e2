#:project ../004_RPCServer/RPCServer.csproj
#:property PublishAot=false
// A service folder's first configs for this machine's services, as the setup wizard's add-service, database
// and LDAP pages write them (with the worker's own Configs.WriteConfig): rpc.conf not registered yet, at the
// broker and the cloud stand-in, and dorrivio.conf with the database, the LDAP account, domains and DCs.
// After `source .services/services.env`:
//     dotnet run scripts/first-configs.cs -- <service folder> [<cloud stand-in http port, default 8089>]
// Its last line is rpc.conf's encKeys (new ones), the cloud stand-in's --keys.
using ADBusinessLogic.Configurations;
using Newtonsoft.Json;
using RPCServer.Library;

string Env(string name) => Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: source .services/services.env");
string domain = Env("AD_REALM").ToLowerInvariant();
var keys = Enumerable.Range(0, 4).ToDictionary(i => i.ToString(), _ => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
var rpc = new RpcConfig
{
    url = Env("RMQ_HOST"), defaultUser = Env("RMQ_USER"), defaultPass = Env("RMQ_PASS"), encKeys = keys,
    tmsUrl = "http://127.0.0.1", tmsPort = args.Length > 1 ? int.Parse(args[1]) : 8089,
};
var dorrivio = new DorrivioConfig
{
    DbHost = Env("DB_HOST"), DbPort = int.Parse(Env("DB_PORT")), DbUser = Env("DB_USER"), DbPass = Env("DB_PASS"), DbName = Env("DB_NAME"),
    SshHost = string.Empty, SshUser = string.Empty, SshPass = string.Empty,
    LdapDomain = domain, LdapPath = Env("AD_BASE_DN"), LdapPort = int.Parse(Env("AD_LDAP_PORT")), LdapUser = Env("AD_ADMIN_UPN"), LdapPass = Env("AD_ADMIN_PW"),
    Domains = new Dictionary<string, List<string>> { { domain, new List<string> { "dc1" } } },   // services.sh provisions dc1
};

Directory.CreateDirectory(args[0]);
Configs.configDirectory = Path.GetFullPath(args[0]);
Crypto.SetKeys(keys);
if (!Configs.WriteConfig(Configs.rpcConfigFile, rpc) || !Configs.WriteConfig(Configs.dorrivioConfigFile, dorrivio)) return 1;
Console.WriteLine(JsonConvert.SerializeObject(keys));
return 0;
