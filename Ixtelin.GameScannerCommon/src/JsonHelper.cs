/*
 * Keeps string settings as one flat JSON object in appsetting.json, in a folder built from the
 * user's home folder. SetGmsJsonInfo and clearGmsJsonInfo each read the whole file, change one key
 * and write the whole object back. getGmsJsonInfo reads through
 * Microsoft.Extensions.Configuration, and only after IsFileReadableAndWritable has opened the file
 * both for reading and for writing. The file is the only shared state, and nothing locks it
 * between a read and its write.
 */
using Microsoft.Extensions.Configuration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Reads and writes string key/value pairs in appsetting.json under the user's home
    /// folder.
    /// </summary>
    public static class JsonHelper
    {
        private const string GmsInastallPath = "Library/Application Support/Ixtelin/GameManager3";
        private const string AppsettingFile = "appsetting.json";

        public static string getGmsInstallPath()
        {
            // UserProfile is the home folder, so this lands in
            // ~/Library/Application Support.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), GmsInastallPath);
        }

        public static void SetGmsJsonInfo(string key, string value)
        {
            var gmsInstallPath = getGmsInstallPath();
            // CreateDirectory also makes any missing parent folders, so the first write works on a
            // fresh home folder.
            if (!Directory.Exists(gmsInstallPath))
            {
                Directory.CreateDirectory(gmsInstallPath);
            }
            var filePath = Path.Combine(gmsInstallPath, AppsettingFile);
            Dictionary<string,string> infos = new Dictionary<string, string>();
            if (!File.Exists(filePath))
            {
                // The handle is disposed at once so that WriteAllText below can open the same
                // file.
                File.Create(filePath).Dispose();
                infos.Add(key, value);
            }
            else
            {
                // An empty file deserializes to null, which falls into the first branch. A value
                // that is a JSON object or array makes this call throw, and the exception leaves
                // the method.
                var read = JsonConvert.DeserializeObject<Dictionary<string,string>>(File.ReadAllText(filePath));
                if (read == null)
                {
                    infos.Add(key, value);
                }
                else 
                {
                    infos = read;
                    if (infos.ContainsKey(key))
                    {
                        infos[key] = value;
                    }
                    else 
                    {
                        infos.Add(key, value);
                    }
                }
            }
            var output = JsonConvert.SerializeObject(infos);
            File.WriteAllText(filePath, output, Encoding.UTF8);
        }

        public static string getGmsJsonInfo(string key)
        {
            var result = "";
            var gmsInstallPath = getGmsInstallPath();
            var filePath = Path.Combine(gmsInstallPath, AppsettingFile);
            // The check opens the file for reading and then for writing. A missing file, or a
            // denied or busy handle, skips the read and returns the empty string.
            if (Directory.Exists(gmsInstallPath) && (IsFileReadableAndWritable(filePath) == true))
            {
                try 
                {
                    // Configuration keys ignore case and use ':' as a path separator, so a key
                    // such as "a:b" reads property b of an object stored under a.
                    var configuration = new ConfigurationBuilder().SetBasePath(gmsInstallPath).AddJsonFile(AppsettingFile, optional: true, reloadOnChange: false).Build();
                    var section = configuration.GetSection(key);

                    if (section != null)
                    {
                        // A key that is not in the file gives a null Value, so in that case the
                        // method returns null rather than the empty string.
                        result = section.Value;
                        if (!string.IsNullOrEmpty(result))
                        {
                            return result;
                        }
                    }
                }
                catch (Exception) {}
            }
            return result;
        }

        public static bool IsFileReadableAndWritable(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("File does not exist: " + filePath);
                    return false;
                }
                // Each handle is closed as soon as it opens. FileMode.Open never creates the file,
                // so a file removed after the Exists check throws an IOException and the method
                // reports false.
                using (File.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    // The file is readable
                }
                using (File.Open(filePath, FileMode.Open, FileAccess.Write))
                {
                    // The file is writable
                }
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("Access denied to file: " + filePath + ". " + ex.Message);
                return false;
            }
            catch (IOException ex)
            {
                Console.WriteLine("I/O error while accessing file: " + filePath + ". " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unexpected error while accessing file: " + filePath + ". " + ex.Message);
                return false;
            }
        }

        public static void clearGmsJsonInfo(string key)
        {
            var filePath = Path.Combine(getGmsInstallPath(), AppsettingFile);
            if (File.Exists(filePath))
            {
                // Parse has no catch here, so an empty file or one whose root is not a JSON object
                // throws to the caller.
                JObject o = JObject.Parse(File.ReadAllText(filePath));
                if (o[key] != null)
                {
                    o.Remove(key);
                }
                // The rewrite uses indented JObject formatting, whereas SetGmsJsonInfo writes
                // compact JSON.
                File.WriteAllText(filePath, o.ToString());
            }
        }
    }
}
