/*
 * Finds games installed as macOS applications. A Spotlight query run through mdfind lists bundles
 * in /Applications that carry a game App Store category or were built for iPhoneOS. Each bundle's
 * Info dictionary is then read through NSBundle. A bundle is kept when its category type names a
 * game or, failing that, when its iTunes metadata file holds a games genre marker. Any error stops
 * the scan, is logged, and the games found so far are returned.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Generic;
using Foundation;
using System.IO;
using System.Diagnostics;
using log4net;
using Microsoft.Data.Sqlite;

namespace Ixtelin.GameManagerServiceLib
{
    public class MacAppGamesReader : IMacAppReader
    {
        public MacAppGamesReader(IPathWrapper pathWrapper, IRegistryWrapper registryWrapper, IJsonSerializer jsonSerializer, ILog logger)
        {
            this.pathWrapper = pathWrapper;
            this.jsonSerializer = jsonSerializer;
            this.logger = logger;
        }

        public List<MacAppGame> GetInstalledGames()
        {
            var result = new List<MacAppGame>();

            try
            {
                // Create Process.
                Process mdfindProcess = new Process();

                // Start the file with arguments. 
                // Note that the argument must be within double quotes("").
                mdfindProcess.StartInfo.FileName = "/usr/bin/mdfind";
                // The whole query sits inside double quotes so mdfind receives it as a single
                // argument; || joins the two conditions and '*game*' is a wildcard match.
                mdfindProcess.StartInfo.Arguments = "-onlyin /Applications \"kMDItemAppStoreCategoryType == '*game*'||kMDItemExecutablePlatform=='*IPhoneOS*'\"";

                // Set Process option and start the process.
                mdfindProcess.StartInfo.UseShellExecute = false;
                mdfindProcess.StartInfo.RedirectStandardOutput = true;
                mdfindProcess.Start();

                // Get Output
                string output = mdfindProcess.StandardOutput.ReadToEnd();


                // Output is read to the end before waiting, because waiting first can block once
                // mdfind fills the output pipe.
                mdfindProcess.WaitForExit();

                // Split append to an array
                string[] appBundlePaths = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);


                if (appBundlePaths != null)
                {
                    foreach (var p in appBundlePaths)
                    {
                        // Blank trailing lines and any path that is not a directory fail this
                        // check and are skipped.
                        if (System.IO.Directory.Exists(p))
                        {
                            NSBundle bundle = NSBundle.FromPath(p);

                            if (bundle != null)
                            {
                                NSDictionary dict = bundle.InfoDictionary;
                                string category = string.Empty;
                                string gameInfo = string.Empty;
                                // CFBundleName is the default name, and CFBundleDisplayName
                                // replaces it when present. Missing keys leave the version null
                                // and the category and platform empty.
                                string gameName = dict["CFBundleName"]?.ToString();
                                string gameVersion = dict["CFBundleShortVersionString"]?.ToString();
                                string gameIdentifier = bundle.BundleIdentifier;
                                  

                                if (dict.ContainsKey( new NSString("CFBundleDisplayName"))){
                                    gameName = dict["CFBundleDisplayName"].ToString();
                                }

                                if (dict.ContainsKey(new NSString("LSApplicationCategoryType")))
                                {
                                    category = dict["LSApplicationCategoryType"].ToString();
                                }

                                if (dict.ContainsKey(new NSString("DTPlatformName")))
                                {
                                    gameInfo = dict["DTPlatformName"].ToString();
                                }

                                // Matched case-insensitively, so categories such as
                                // public.app-category.games or public.app-category.puzzle-games
                                // qualify.
                                if (!String.IsNullOrEmpty(category) && category.ToLower().Contains("game"))
                                {
                                    MacAppGame appgame = new MacAppGame(gameName, gameVersion, gameIdentifier, p, gameInfo);

                                    result.Add(appgame);
                                }
                                else
                                {
                                    // Apps without a game category, such as those matched only by
                                    // the iPhoneOS clause, fall back to iTunesMetadata.plist in
                                    // the bundle's Wrapper folder, which is read as raw text and
                                    // searched for "-games_" or ".games_".
                                    string filePath = Path.Combine(p, "Wrapper/iTunesMetadata.plist");

                                    if (File.Exists(filePath))
                                    {
                                        string itunesdata = File.ReadAllText(filePath);

                                        Console.WriteLine(itunesdata);

                                        if (itunesdata.Contains("-games_") || itunesdata.Contains(".games_"))
                                        {
                                            MacAppGame appgame = new MacAppGame(gameName, gameVersion, gameIdentifier, p, gameInfo);
                                            result.Add(appgame);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.logger?.Error("Error reading Epic Games Launcher installed games data: " + ex.Message, ex);
            }

            return result;
        }

        private readonly IJsonSerializer jsonSerializer;

        private readonly ILog logger;

        private readonly IPathWrapper pathWrapper;
    }
}
