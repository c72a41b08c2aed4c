/*
 * Declares extracting a list of Uplay configuration entries from one file.
 */
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IUplayConfigurationParser
    {
        List<UplayConfigurationData> ExtractUplayData(string filePath);
    }
}
