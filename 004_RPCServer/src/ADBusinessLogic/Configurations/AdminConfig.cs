/*
 * Holds an admin user name and password as two public fields.
 */
namespace ADBusinessLogic.Configurations;

public class AdminConfig
{
    public string adminUser;
    public string adminPass;
}
