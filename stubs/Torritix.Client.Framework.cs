// Stand-in for the Torritix client framework: a plain agent host, loading no plug-in, that blocks until
// SIGTERM or SIGINT, which play the service control manager's SC_STOP_CONTROL.
using System.Runtime.InteropServices;
using Torritix.Client.Framework.Common;
using Torritix.UnifiedAgent.Common;

namespace Torritix.Client.Framework.Common
{
	public class EventManagerArgs : EventArgs
	{
	}

	public static class LogFile
	{
		public enum RolloverScheme { PerDay }
	}
}

namespace Torritix.Client.Framework.Agent
{
	public class Agent : IDisposable
	{
		static readonly string stopEventId = "{C6A8D545-C650-4833-AEE1-354CD8F89116}";

		readonly UnifiedAgentConfigWindows config;
		readonly Dictionary<string, EventHandler<EventManagerArgs>> handlers = new();
		readonly ManualResetEventSlim stopped = new();

		public Agent(UnifiedAgentConfigWindows config)
		{
			this.config = config;
		}

		public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
		{
			handlers[eventId] = handler;
		}

		public void RunAndBlock()
		{
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal))
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal))
			{
				Console.WriteLine($"{config.ServiceName} {config.ProductVersion} running, plugins: {string.Join(", ", config.PluginWildcards)}");
				stopped.Wait();
			}
			Console.WriteLine($"{config.ServiceName} stopped");
		}

		void OnStopSignal(PosixSignalContext context)
		{
			context.Cancel = true;
			handlers.GetValueOrDefault(stopEventId)?.Invoke(this, new EventManagerArgs());
		}

		public void StopAgent()
		{
			stopped.Set();
		}

		public void Dispose()
		{
			stopped.Dispose();
		}
	}
}
