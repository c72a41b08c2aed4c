/*
 * Holds an itch.io verdict read from JSON, a base folder plus candidate executables, and chooses
 * the single executable to launch, returning its full path or an empty string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.GameManagerServiceLib
{
    [JsonObject]
    public class ItchVerdictData
    {
        [JsonProperty(propertyName: "basePath")]
        public string BasePath { get; set; }

        [JsonProperty(propertyName: "candidates")]
        public List<ItchCandidateData> Candidates { get; set; }

        /// <summary>
        /// A lone candidate is taken whatever its OS. With several, only Windows ones are kept. If
        /// one remains it wins; among many, the first whose bitness fits the running OS is chosen,
        /// else the first Windows one. Example on a 64-bit OS with [linux amd64, windows 386,
        /// windows amd64]: filtering leaves the two Windows entries, and the amd64 one is returned.
        /// </summary>
        public string GetPath()
        {
            if (Candidates == null)
            {
                return string.Empty;
            }

            if (Candidates.Count == 0)
            {
                return string.Empty;
            }
            else if (Candidates.Count == 1)
            {
                return Candidates[0].GetPath(BasePath);
            }
            else
            {
                // Filter on windows
                var filteredCandidates = Candidates.Where(c => c.IsWindows()).ToList();

                if (filteredCandidates.Count == 0)
                {
                    return string.Empty;
                }
                else if (filteredCandidates.Count == 1)
                {
                    return filteredCandidates[0].GetPath(BasePath);
                }
                else
                {
                    ItchCandidateData result;
                    // If running Windows 64 bits
                    if (Environment.Is64BitOperatingSystem)
                    {
                        // Try to find 64 bits executable file.  If there is none retrieve the first one
                        result = filteredCandidates.FirstOrDefault(c => c.Is64Bit()) ?? filteredCandidates.First();
                    }
                    else
                    {
                        // If running Windows 32 bits try to find 32 bits executable file.  If there is none retrieve the first one
                        result = filteredCandidates.FirstOrDefault(c => c.Is64Bit() == false) ?? filteredCandidates.First();
                    }

                    if (result == null)
                    {
                        return string.Empty;
                    }

                    return result.GetPath(BasePath);
                }
            }
        }
    }
}
