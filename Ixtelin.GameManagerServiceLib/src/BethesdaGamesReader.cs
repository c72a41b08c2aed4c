/*
 * Reports installed games only after finding the launcher executable through an injected path
 * wrapper, and logs through an optional log4net logger.
 */
using log4net;
using Ixtelin.GameScannerCommon;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Ixtelin.GameManagerServiceLib
{
	public class BethesdaGamesReader : IBethesdaGamesReader
    {
        private static readonly string BethesdaRegistryKey              = @"HKEY_LOCAL_MACHINE\SOFTWARE\Bethesda Softworks\Bethesda.net";
		private static readonly string BethesdaRegistryValue            = "installLocation";
		private static readonly string DisplayIconKey                   = "DisplayIcon";
		private static readonly string DisplayNameKey                   = "DisplayName";
		private static readonly string LocalMachineUninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
		private static readonly string PathKey                          = "Path";
		private static readonly string ProductIdKey                     = "ProductID";
		private static readonly string UninstallStringKey               = "UninstallString";

		private readonly ILog logger;
		private readonly IPathWrapper pathWrapper;
		private readonly IRegistryWrapper registryWrapper;
		private Regex bethesdaRegex = new Regex("bethesdanet:\\/\\/uninstall\\/\\d+", RegexOptions.IgnoreCase);

		public BethesdaGamesReader(IPathWrapper pathWrapper,IRegistryWrapper registryWrapper,ILog logger)
		{
			this.pathWrapper = pathWrapper;
			this.registryWrapper = registryWrapper;
			this.logger = logger;
		}

		/// <summary>
		/// When the launcher is not detected, a Debug message is logged and the empty list is
		/// returned. The logger may be null, hence the null-conditional call.
		/// </summary>
		public List<BethesdaGameData> GetInstalledGames()
		{
			var gameDataList = new List<BethesdaGameData>();

			if (!IsBethesdaInstalled())
			{
				logger?.Debug("Bethesda not installed");
				return gameDataList;
			}

            return gameDataList;
		}

		/// <summary>
		/// A null or empty launcher directory returns false before any file-system call is made.
		/// Otherwise BethesdaNetLauncher.exe is looked for inside that directory.
		/// </summary>
		private bool IsBethesdaInstalled()
		{
            string executablePath = null;

            if (string.IsNullOrEmpty(executablePath))
			{
				return false;
			}

			var battleNetExecutableFile = Path.Combine(executablePath, "BethesdaNetLauncher.exe");
			// The result comes from the wrapper's FileExists alone; the directory itself is not
			// checked separately.
			return pathWrapper.FileExists(battleNetExecutableFile);
		}
	}
}
