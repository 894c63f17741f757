// Stand-in for the unified agent library: the service configuration and the end of a stale user process.
using System.Diagnostics;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.Common
{
	public enum FailureAction { RestartService }

	public class UnifiedAgentConfigWindows
	{
		public UnifiedAgentConfigWindows(Guid uniqueAgentId, Guid userProcessMutexId)
		{
		}

		public string ProductName { get; set; } = "";
		public string? ProductVersion { get; set; }
		public string ServiceName { get; set; } = "";
		public string[] ValidCertificateHashes { get; set; } = [];
		public bool StopAgentOnShutdown { get; set; }
		public bool DelayedStart { get; set; }
		public LogFile.RolloverScheme LogFileScheme { get; set; }
		public FailureAction FailureRecoveryAction { get; set; }
		public LogFile.RolloverScheme UserProcessLogFileScheme { get; set; }
		public int NumberSecondsToWaitForUserProcessExit { get; set; }
		public string LogPrefixName { get; set; } = "";
		public string[] PluginWildcards { get; set; } = ["Torritix.UnifiedAgent.Plugin.*.dll"];
	}

	public static class UserProcess
	{
		public static void ForceTerminatingUserProcess()
		{
			foreach (var process in Process.GetProcessesByName("Torritix.UnifiedAgent.UserProcess"))
			{
				using (process)
				{
					process.Kill();
				}
			}
		}
	}
}
