/*
 * Holds a proxy host, port, user and password as public fields.
 */
namespace ADBusinessLogic.Configurations;

public class BuildingProxyConfig
{
    public string proxyHost;
    public int proxyPort;
    public string proxyUser;
    public string proxyPass;
}
