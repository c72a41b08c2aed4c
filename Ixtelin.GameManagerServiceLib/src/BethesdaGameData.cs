/*
 * Holds one installed game's product id, display name, paths and registry location, and builds its
 * launch URI from the product id.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class BethesdaGameData
	{
		public BethesdaGameData(string productId, string displayName, string path, string iconPath, string registryKey, string registryValue)
		{
			ProductId = productId;
			DisplayName = displayName;
			Path = path;
			IconPath = iconPath;
			RegistryKey = registryKey;
			RegistryValue = registryValue;
		}

		public string DisplayName { get; set; }

		/// <summary>
		/// Get-only, so IconPath is fixed by the constructor while the other properties remain
		/// settable.
		/// </summary>
		public string IconPath { get; }

		public string Path { get; set; }

		public string ProductId { get; set; }

		public string RegistryKey { get; set; }

		public string RegistryValue { get; set; }

		/// <summary>
		/// ProductId is inserted unescaped, and a null ProductId gives an empty id segment.
		/// </summary>
		public string GetLaunchUrl()
		{
			return $"bethesdanet://run/{ProductId}";
		}
	}
}
