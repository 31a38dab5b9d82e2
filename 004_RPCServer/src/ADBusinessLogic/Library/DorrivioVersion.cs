/*
 * Plain holder of two public string fields, dorrivio and config.
 */
namespace ADBusinessLogic.Library
{
  public class DorrivioVersion
  {
    public string dorrivio;
    public string config;
  }
}
