/*
 * Root object of the installed-games data file; its InstallationList is what the reader hands
 * back.
 */
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public class EpicLauncherInstalledData
    {
        public List<EpicInstalledGame> InstallationList { get; set; }
    }
}
