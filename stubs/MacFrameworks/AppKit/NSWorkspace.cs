// Stand-in for the macOS AppKit framework on Linux: NSWorkspace announces application launches
// and exits, taking as applications the processes whose executable lies inside a "*.app"
// bundle folder, and hands out the icons of bundles.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSWorkspace : NSObject
    {
        private static readonly Lazy<NSWorkspace> shared = new Lazy<NSWorkspace>(() => new NSWorkspace());
        private static readonly NSString didLaunch = new NSString("NSWorkspaceDidLaunchApplicationNotification");
        private static readonly NSString didTerminate = new NSString("NSWorkspaceDidTerminateApplicationNotification");

        private readonly AppProcessWatcher watcher;

        private NSWorkspace()
        {
            watcher = new AppProcessWatcher(this);
            // Watching starts with the first observer, so a program that never listens pays nothing.
            NotificationCenter = new NSNotificationCenter(watcher.Start);
        }

        public static NSWorkspace SharedWorkspace => shared.Value;

        public static NSString DidLaunchApplicationNotification => didLaunch;

        public static NSString DidTerminateApplicationNotification => didTerminate;

        /// <summary>
        /// Posts DidLaunchApplicationNotification and DidTerminateApplicationNotification. Their
        /// UserInfo holds NSApplicationName (NSString), NSApplicationPath (NSString, the .app
        /// folder) and NSApplicationProcessIdentifier (NSNumber).
        /// </summary>
        public NSNotificationCenter NotificationCenter { get; }

        /// <summary>
        /// The icon of a bundle: the file that Contents/Info.plist's CFBundleIconFile names under
        /// Contents/Resources (".icns" added to a name with no extension), read as it is or, from
        /// an .icns, its largest entry of PNG data. Like macOS, it gives an image for any path:
        /// where there is no icon that can be read, one plain generic image, the same for all.
        /// </summary>
        public NSImage IconForFile(string fullPath)
        {
            try
            {
                string name = NSBundle.FromPath(fullPath)?.InfoDictionary["CFBundleIconFile"]?.ToString();
                if (!string.IsNullOrEmpty(name))
                {
                    string file = Path.Combine(fullPath, "Contents", "Resources", Path.HasExtension(name) ? name : name + ".icns");
                    byte[] data = File.ReadAllBytes(file);
                    byte[] image = Path.GetExtension(file).Equals(".icns", StringComparison.OrdinalIgnoreCase) ? LargestPngInIcns(data) : data;
                    if (image != null)
                    {
                        return NSImage.FromData(image);
                    }
                }
            }
            catch (Exception)
            {
                // An icon that cannot be read gives the generic one.
            }
            var generic = new Bitmap(32, 32);
            using (Graphics graphics = Graphics.FromImage(generic))
            {
                graphics.Clear(Color.Gray);
            }
            return new NSImage(generic);
        }

        /// <summary>
        /// The PNG data of the widest ic07 to ic14 entry of an .icns file, or null. The file and
        /// each entry start with a type and a big-endian length that counts those 8 bytes.
        /// </summary>
        private static byte[] LargestPngInIcns(byte[] icns)
        {
            byte[] pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (!icns.AsSpan().StartsWith("icns"u8))
            {
                return null;
            }
            byte[] largest = null;
            int largestWidth = 0;
            for (int at = 8; at + 8 <= icns.Length;)
            {
                string type = Encoding.ASCII.GetString(icns, at, 4);
                int length = BinaryPrimitives.ReadInt32BigEndian(icns.AsSpan(at + 4));
                if (length < 8 || length > icns.Length - at)
                {
                    break;
                }
                byte[] data = icns.AsSpan(at + 8, length - 8).ToArray();
                // A PNG's width is the big-endian number at byte 16, in its IHDR chunk.
                if (type.StartsWith("ic", StringComparison.Ordinal) && int.TryParse(type.Substring(2), out int number)
                    && number >= 7 && number <= 14 && data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(pngSignature)
                    && BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)) > largestWidth)
                {
                    largest = data;
                    largestWidth = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
                }
                at += length;
            }
            return largest;
        }

        internal void PostApplicationNotification(bool launched, AppProcess app)
        {
            var userInfo = new NSDictionary(new[]
            {
                new KeyValuePair<NSObject, NSObject>(new NSString("NSApplicationName"), new NSString(app.Name)),
                new KeyValuePair<NSObject, NSObject>(new NSString("NSApplicationPath"), new NSString(app.BundlePath)),
                new KeyValuePair<NSObject, NSObject>(new NSString("NSApplicationProcessIdentifier"), new NSNumber(app.Pid)),
            });
            NotificationCenter.Post(new NSNotification(launched ? didLaunch : didTerminate, this, userInfo));
        }
    }

    internal sealed class AppProcess
    {
        public int Pid;
        public string BundlePath;
        public string Name;
    }

    /// <summary>
    /// Polls the process list every 500 ms on a background thread. The applications running when
    /// it starts are only remembered; later ones are announced as launched, and any remembered
    /// one that has gone as terminated.
    /// </summary>
    internal sealed class AppProcessWatcher
    {
        private const int PollMilliseconds = 500;
        private readonly NSWorkspace workspace;
        private Dictionary<int, AppProcess> known;
        private int started;

        public AppProcessWatcher(NSWorkspace workspace)
        {
            this.workspace = workspace;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref started, 1) == 1)
            {
                return;
            }
            // The first snapshot is taken before returning, so an application started after the
            // observer was added is always announced.
            known = Scan();
            var thread = new Thread(Run) { IsBackground = true, Name = "NSWorkspace application watcher" };
            thread.Start();
        }

        private void Run()
        {
            while (true)
            {
                Thread.Sleep(PollMilliseconds);
                try
                {
                    Poll();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("NSWorkspace: application watch failed: " + ex.Message);
                }
            }
        }

        private void Poll()
        {
            Dictionary<int, AppProcess> current = Scan();
            foreach (AppProcess gone in known.Values.OrderBy(p => p.Pid))
            {
                if (!current.TryGetValue(gone.Pid, out AppProcess now) || now.BundlePath != gone.BundlePath)
                {
                    workspace.PostApplicationNotification(false, gone);
                }
            }
            foreach (AppProcess now in current.Values.OrderBy(p => p.Pid))
            {
                if (!known.TryGetValue(now.Pid, out AppProcess before) || before.BundlePath != now.BundlePath)
                {
                    workspace.PostApplicationNotification(true, now);
                }
            }
            known = current;
        }

        private static Dictionary<int, AppProcess> Scan()
        {
            var result = new Dictionary<int, AppProcess>();
            foreach (string dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    continue;
                }
                try
                {
                    AddIfApp(result, pid, ExecutablePathsFromProc(dir));
                }
                catch (Exception)
                {
                    // The process ended or cannot be read; it is looked at again next time.
                }
            }
            return result;
        }

        /// <summary>
        /// The executable's path (the /proc/PID/exe link), then argv[0], then argv[1] when it is
        /// inside a bundle's Contents/MacOS: the last one finds a script application, which runs
        /// as its interpreter with the script as the first argument. Relative arguments with a
        /// slash are taken against the process's current folder.
        /// </summary>
        private static IEnumerable<string> ExecutablePathsFromProc(string dir)
        {
            string exe = null;
            try
            {
                exe = new FileInfo(Path.Combine(dir, "exe")).LinkTarget;
            }
            catch (Exception)
            {
            }
            if (exe != null)
            {
                const string deleted = " (deleted)";
                yield return exe.EndsWith(deleted, StringComparison.Ordinal) ? exe.Substring(0, exe.Length - deleted.Length) : exe;
            }

            string[] argv;
            try
            {
                argv = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
            }
            catch (Exception)
            {
                yield break;
            }
            if (argv.Length > 0)
            {
                yield return Absolute(dir, argv[0]);
            }
            if (argv.Length > 1 && argv[1].Contains(".app/Contents/MacOS/", StringComparison.OrdinalIgnoreCase))
            {
                yield return Absolute(dir, argv[1]);
            }
        }

        /// <summary>A relative path argument taken against the process's current folder; null for a bare name.</summary>
        private static string Absolute(string dir, string path)
        {
            if (path.Length == 0 || path.StartsWith("/", StringComparison.Ordinal))
            {
                return path;
            }
            if (!path.Contains('/'))
            {
                // A bare command name was found on PATH, not in the current folder.
                return null;
            }
            try
            {
                string cwd = new FileInfo(Path.Combine(dir, "cwd")).LinkTarget;
                return cwd == null ? null : Path.GetFullPath(Path.Combine(cwd, path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void AddIfApp(Dictionary<int, AppProcess> result, int pid, IEnumerable<string> candidates)
        {
            foreach (string candidate in candidates)
            {
                string bundle = BundleOf(candidate);
                if (bundle != null)
                {
                    result[pid] = new AppProcess
                    {
                        Pid = pid,
                        BundlePath = bundle,
                        Name = Path.GetFileNameWithoutExtension(bundle),
                    };
                    return;
                }
            }
        }

        /// <summary>The innermost "*.app" folder that contains the absolute path, or null.</summary>
        private static string BundleOf(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/", StringComparison.Ordinal))
            {
                return null;
            }
            string[] parts = path.Split('/');
            // The last part is the executable itself, so only the folders above it count.
            for (int i = parts.Length - 2; i > 0; i--)
            {
                if (parts[i].Length > 4 && parts[i].EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return string.Join("/", parts, 0, i + 1);
                }
            }
            return null;
        }
    }
}
