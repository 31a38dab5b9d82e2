/*
 * The logging contract: four levels, each taking a format string and its arguments.
 */
namespace GarriLor.Library
{
	public interface ILog
	{
		void LogInformation(string s , params object[] args);

		void LogDebug(string s, params object[] args);

		void LogError(string s, params object[] args);

		void LogTrace(string s, params object[] args);
	}
}
