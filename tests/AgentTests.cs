/*
 * Runs the built agent as a child process through dotnet and checks it from outside: its standard
 * output, its exit code, the data folder's mode and the sanity-check request file. Start launches
 * it with output redirected, and StopService sends SIGTERM, which the agent host takes as a
 * service stop. The paths are fixed under /usr/share/Torritix, where .NET places
 * CommonApplicationData on Linux, so the tests need write access there.
 */
using System.Diagnostics;
using Xunit;

namespace Torritix.Insights.Agent.Tests
{
	// One class, so the tests take the data folder in turn.
	public class AgentTests
	{
		static readonly string torritixFolder = "/usr/share/Torritix";
		static readonly string dataFolder = Path.Combine(torritixFolder, "Torritix Insights");
		static readonly string sanityCheckRequest = Path.Combine(torritixFolder, "SanityCheckRequired");

		static Process Start(params string[] args)
		{
			var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Torritix.Insights.Agent.dll"), .. args]) { RedirectStandardOutput = true };
			return Process.Start(info)!;
		}

		static string StopService(Process agent)
		{
			// Waiting covers only the kill command; the output is read to its end before the agent
			// is awaited, so a full pipe cannot block it.
			Process.Start("kill", $"-TERM {agent.Id}").WaitForExit();
			var output = agent.StandardOutput.ReadToEnd();
			agent.WaitForExit();
			return output;
		}

		[Fact]
		public void AgentLocksFolderEndsUserProcessAndRunsUntilServiceStop()
		{
			// Other-read is added so the last assertion shows the agent itself set exactly 0700.
			Directory.CreateDirectory(dataFolder).UnixFileMode |= UnixFileMode.OtherRead;
			var userProcessFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Torritix.UnifiedAgent.UserProcess");
			// The copy gets the name the stub's ForceTerminatingUserProcess looks up, and sleeping
			// 60 seconds keeps it alive unless the agent ends it.
			File.Copy("/bin/sleep", userProcessFile);
			using var userProcess = Process.Start(userProcessFile, "60");

			using var agent = Start();
			// The second wildcard is not in the config's default, so the agent adds it.
			Assert.EndsWith("running, plugins: Torritix.UnifiedAgent.Plugin.*.dll, Torritix.Client.Framework.Plugin.*.dll", agent.StandardOutput.ReadLine());
			Assert.True(userProcess.WaitForExit(5000));
			Assert.Equal("TorritixInsightsAgent stopped", StopService(agent).Trim());
			Assert.Equal(0, agent.ExitCode);
			Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(dataFolder));
		}

		[Fact]
		public void SanityCheckStopsAtLinkedFolderAndPassesRealOne()
		{
			// The folder is made first so the parent exists for the request file and the recursive
			// delete finds something to remove.
			Directory.CreateDirectory(dataFolder);
			File.WriteAllText(sanityCheckRequest, "");
			Directory.Delete(dataFolder, true);
			Directory.CreateSymbolicLink(dataFolder, Directory.CreateTempSubdirectory().FullName);
			using var refused = Start();
			// ReadToEnd returns once the refused agent closes its output, so this also waits for
			// it to quit.
			var output = refused.StandardOutput.ReadToEnd();
			// The link is replaced before asserting, so a failure does not leave it for later
			// tests.
			Directory.Delete(dataFolder);
			Directory.CreateDirectory(dataFolder);
			Assert.EndsWith("Returned: SymlinkJunctionFound", output.Trim());
			Assert.DoesNotContain("running", output);
			Assert.True(File.Exists(sanityCheckRequest));

			using var agent = Start();
			Assert.Equal("Information: Sanity check was successful.", agent.StandardOutput.ReadLine());
			Assert.Contains("running", agent.StandardOutput.ReadLine());
			Assert.False(File.Exists(sanityCheckRequest));
			StopService(agent);
			Assert.Equal(0, agent.ExitCode);
		}

		[Fact]
		public void AnyArgumentDoesNothing()
		{
			using var agent = Start("--console");
			// With an argument the agent prints nothing and exits by itself, so no stop signal is
			// sent.
			Assert.Equal("", agent.StandardOutput.ReadToEnd());
			agent.WaitForExit();
			Assert.Equal(0, agent.ExitCode);
		}
	}
}
