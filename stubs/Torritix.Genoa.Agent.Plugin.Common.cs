// Stand-in for the Genoa agent plug-in library: the event log, the data folder's link check and its access.
using System.Diagnostics;

namespace Torritix.Genoa.Agent.Plugin.Common
{
	public static class SecurityInfo
	{
		// The maker's certificate hashes are not known here, and nothing here checks signatures.
		public static readonly string[] ValidHashes = [];
	}

	public static class WindowsEventLogger
	{
		// Standard output plays the Windows event log.
		public static void WriteEventLog(EventLogEntryType type, string message)
		{
			Console.WriteLine($"{type}: {message}");
		}
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.PathIntegrity
{
	public enum PathSymlinkJunctionReturn { Success, SymlinkJunctionFound, PathNotFound }

	public static class SymlinkJunctionUtility
	{
		// A file plays the registry key that asks for the check on the next start.
		static readonly string sanityCheckKey = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SanityCheckRequired");

		public static bool IsSanityCheckRequired()
		{
			return File.Exists(sanityCheckKey);
		}

		public static void CleanupSanityCheckRegistryKey()
		{
			File.Delete(sanityCheckKey);
		}

		public static PathSymlinkJunctionReturn ValidateCorrectPathSymlinkJunction(string path, bool softValidation)
		{
			for (var folder = new DirectoryInfo(path); folder != null; folder = folder.Parent)
			{
				if (folder.LinkTarget != null)
				{
					return PathSymlinkJunctionReturn.SymlinkJunctionFound;
				}
			}
			if (Directory.Exists(path))
			{
				return PathSymlinkJunctionReturn.Success;
			}
			return softValidation ? PathSymlinkJunctionReturn.PathNotFound : throw new DirectoryNotFoundException(path);
		}
	}
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
	public static class FileUtility
	{
		// Mode 0700 is the Linux counterpart of an access list for administrators and SYSTEM only.
		public static void CreateOrSetDirectoryAdminAndSystemOnlyAccess(string path)
		{
			Directory.CreateDirectory(path).UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
		}
	}
}
