/*
 * Starts the agent only when launched with no arguments. It checks the install folder under
 * CommonApplicationData for symlinks or junctions when required, sets that folder's access, builds
 * a Windows agent configuration, and terminates any running user process. It then runs the agent
 * until it stops. Main and the shutdown handler share the static agent field, which lets the
 * handler end the blocking run.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.PathIntegrity;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.UnifiedAgent.Common;
using System.Diagnostics;
using System.Reflection;

namespace Torritix.Insights.Agent
{
    static class Program
	{
		static readonly Guid uniqueAgentId = new Guid("{A9C6E2C0-4169-424D-9523-FDAB060A4FA6}");
		static readonly Guid userprocessMutexId = new Guid("3F68F9E6-0F75-4779-8661-686DD89CC578");
		static readonly string productName = "Torritix Insights";
		
		/// <summary>
		/// Set by Main before the shutdown handler is registered; read by OnShutdownEvent to stop
		/// the run.
		/// </summary>
		private static Torritix.Client.Framework.Agent.Agent? agent = null;

		[STAThread]
		static void Main(string[] args)
		{
			// IMPORTANT: Leave args parameter checking here.
			if (args.Length == 0)
			{
				string productInstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", productName);

                // When no check is required, startup goes straight to the folder access step.
                if (SymlinkJunctionUtility.IsSanityCheckRequired())
                {
                    try
                    {
                        // Symlink Junction Check
						var sanityCheckValue = SymlinkJunctionUtility.ValidateCorrectPathSymlinkJunction(productInstallFolder, softValidation: true);
                        // Any result other than Success ends Main after a warning event, so the
                        // agent never starts.
                        if (sanityCheckValue != PathSymlinkJunctionReturn.Success)
                        {
                            WindowsEventLogger.WriteEventLog(
                               EventLogEntryType.Warning,
                               $"Sanity check failed. Torritix Insights Agent will not run. Returned: {sanityCheckValue}");

                            return;
                        }

                        // IMPORTANT: SymlinkJunctionUtility.CleanupSanityCheckRegistryKey should only be called within the sanity check  
                        // code path in the main executable (i.e.: Torritix.Insights.Agent.exe)

                        WindowsEventLogger.WriteEventLog(EventLogEntryType.Information, "Sanity check was successful.");
                        // Reached only after a successful check. A failed result or an exception
                        // returns before this cleanup runs.
                        SymlinkJunctionUtility.CleanupSanityCheckRegistryKey();
                    }
                    catch (Exception)
                    {
						WindowsEventLogger.WriteEventLog(EventLogEntryType.Error, "Sanity check failed. Torritix Insights Agent will not run.");
						return;
                    }
                }

				// Runs on every no-argument launch, whether or not the sanity check ran.
				FileUtility.CreateOrSetDirectoryAdminAndSystemOnlyAccess(productInstallFolder);

				Assembly assembly = Assembly.GetExecutingAssembly();
				string serviceName = "TorritixInsightsAgent";

				var config = new UnifiedAgentConfigWindows(uniqueAgentId, userprocessMutexId)
				{
					ProductName = productName,
					ProductVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion,

					ServiceName = serviceName,
					ValidCertificateHashes = SecurityInfo.ValidHashes,
					StopAgentOnShutdown = true,

					DelayedStart = true,
					LogFileScheme = LogFile.RolloverScheme.PerDay,

					FailureRecoveryAction = FailureAction.RestartService,

					UserProcessLogFileScheme = LogFile.RolloverScheme.PerDay,
					NumberSecondsToWaitForUserProcessExit = 10,

					LogPrefixName = serviceName
				};

				// Copies the configuration's existing wildcards into a list so one more pattern
				// can be appended, then writes them back as an array.
				var pluginWildCards = new List<string>(config.PluginWildcards)
				{
					"Torritix.Client.Framework.Plugin.*.dll"
				};
				config.PluginWildcards = pluginWildCards.ToArray();

				// Attempt to shutdown the user process if it's currently running.  Prevents errors during
				// uninstall
				UserProcess.ForceTerminatingUserProcess();

				agent = new Torritix.Client.Framework.Agent.Agent(config);
				// Registered before RunAndBlock so the event can reach OnShutdownEvent while the
				// agent is running.
				agent.RegisterForEvent("{C6A8D545-C650-4833-AEE1-354CD8F89116}", OnShutdownEvent);
				// Blocks until the agent stops; Dispose runs only after this returns.
				agent.RunAndBlock();
				agent.Dispose();
			}
		}
		
		/// <summary>
		/// The user process needs to stop with the agent. The SC_STOP_CONTROL comes from the service control 
		/// manager which the service is registered with. 
		/// </summary>
		private static void OnShutdownEvent(object? sender, EventManagerArgs e)
		{
			// The null-conditional call does nothing if the agent field is still null.
			agent?.StopAgent();
		}
	}
}
