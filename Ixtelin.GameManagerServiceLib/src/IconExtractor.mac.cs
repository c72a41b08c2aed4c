/*
 * Copies or renders a game's icon into an icon directory and points the signature's
 * DisplayIconPath at the result. The two-argument ExtractIconDisplayPath tries its sources in
 * order and stops at the first success: an existing display-icon file, a RuneScape launcher image,
 * the Steam route, and finally the application's own icon drawn at 80x80 and saved as PNG. The
 * three-argument overload copies a supplied image file when its extension is allowed. Output files
 * are named after the signature's EntryGUID, so every route for one game writes to the same base
 * name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class IconExtractorFacade : IIconExtractorFacade
    {
        readonly IGameSignatureHelper gameSignatureHelper;
        readonly IRegistryWrapper registryWrapper;
        log4net.ILog log;

        public IconExtractorFacade(log4net.ILog log, IGameSignatureHelper gameSignatureHelper, IRegistryWrapper registryWrapper)
        {
            this.log = log;
            this.gameSignatureHelper = gameSignatureHelper;
            this.registryWrapper = registryWrapper;

        }

        /// <summary>
        /// Returns true once any source leaves an icon file; once extractStatus is true, the later
        /// blocks are skipped. DisplayIconPath is changed only when a destination file exists, so
        /// on failure it keeps its old value.
        /// </summary>
        public bool ExtractIconDisplayPath(GameSignature gameSignature, string iconDirectory)
        {
            bool extractStatus = false;

            // try to extract icon from display icon
            if (!String.IsNullOrEmpty(gameSignature.DisplayIconPath) && File.Exists(gameSignature.DisplayIconPath))
            {
                // The copy keeps the source bytes but always gets a .ico name, whatever the source
                // format is.
                string extractDest = Path.Combine(iconDirectory, gameSignature.EntryGUID.ToString() + ".ico");
                try
                {
                    File.Copy(gameSignature.DisplayIconPath, extractDest, overwrite: true);
                    gameSignature.DisplayIconPath = extractDest;
                    extractStatus = true;
                }
                catch (Exception ex)
                {
                    // A failed copy is swallowed without logging so that the following sources are
                    // still tried.
                    extractStatus = false;
                }
            }

            // try to extract icon from RuneScape game launcher - special case as it doesn't store icons in registry
            if (!extractStatus && !String.IsNullOrEmpty(gameSignature.LaunchExe) &&
                gameSignature.LaunchExe.EndsWith("JagexLauncher.exe", StringComparison.CurrentCultureIgnoreCase))
            {
                extractStatus = ExtractIconDisplayPathForRunescape(gameSignature, iconDirectory);
            }

            // try to extract icon from Steam registry - we need this as Steam games don't store this info in registry
            if (!extractStatus && gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM && !String.IsNullOrEmpty(gameSignature.RegistryKey))
            {
                extractStatus = ExtractIconFromSteamRegistry(gameSignature, iconDirectory);
            }

            // otherwise save the application's own icon, resized to 80x80
            if (!extractStatus)
            {
                try
                {
                    // This fallback writes a .png file, unlike the .ico names used by the other
                    // routes.
                    string extractDest = Path.Combine(iconDirectory, gameSignature.EntryGUID.ToString() + ".png");
                    // Path.Combine with one argument returns LaunchExe as given. It throws on
                    // null, and the outer catch logs that.
                    string appBundlePath = Path.Combine(gameSignature.LaunchExe);
                    NSImage appIcon = null;
                    NSImage resizedIcon = null;
                    if (appBundlePath != null)
                    {
                        // IconForFile returns the icon Finder shows for the path, such as an
                        // application bundle's icon.
                        appIcon = NSWorkspace.SharedWorkspace.IconForFile(appBundlePath);
                        if (appIcon != null)
                        {
                            try
                            {
                                // Define the new desired size (here we set it to 80x80)
                                CGSize newSize = new CGSize(80f, 80f);

                                // Create a new NSImage with the desired size.
                                // The lockFocus method on the new image gives you a Quartz graphics context.
                                resizedIcon = new NSImage(newSize);
                                // Drawing between LockFocus and UnlockFocus goes into resizedIcon.
                                resizedIcon.LockFocus();

                                // Get the original icon's size.
                                CGSize originalSize = appIcon.Size;
                                
                                // Compute an aspect-fill scale factor.
                                float scale = (float)Math.Max(newSize.Width / originalSize.Width, newSize.Height / originalSize.Height);
                                // Aspect-fill takes the larger ratio, so the shorter side fills 80
                                // and the longer side overflows and is cropped. For example, a
                                // 512x256 icon gives scale max(0.156, 0.3125) = 0.3125, which is
                                // 160x80.
                                NFloat scaledWidth = originalSize.Width * scale;
                                NFloat scaledHeight = originalSize.Height * scale;
                                
                                // Center the scaled image in the new size.
                                NFloat dx = (newSize.Width - scaledWidth) / 2;
                                // For that 512x256 case, dx = (80-160)/2 = -40, which crops 40
                                // points from each side, and dy = 0.
                                NFloat dy = (newSize.Height - scaledHeight) / 2;

                                // Calculate the destination rectangle.
                                CGRect destRect = new CGRect(dx, dy, scaledWidth, scaledHeight);
                                
                                // Use the NSImage.Draw method with the destination rect and a source rect computed from originalSize.
                                appIcon.Draw(destRect, new CGRect(0, 0, originalSize.Width, originalSize.Height),
                                    NSCompositingOperation.SourceOver, 1.0f);

                                // Ends drawing into resizedIcon before it is encoded below. An
                                // exception thrown earlier skips this call and goes straight to
                                // the catch.
                                resizedIcon.UnlockFocus();

                                // Convert the resized NSImage to PNG data.
                                using (NSData tiffData = resizedIcon.AsTiff())
                                {
                                    // The NSImage is encoded as TIFF, wrapped in a bitmap
                                    // representation, and then re-encoded as PNG.
                                    if (tiffData != null)
                                    {
                                        using (NSBitmapImageRep bitmapRep = new NSBitmapImageRep(tiffData))
                                        {
                                            NSData pngData = bitmapRep.RepresentationUsingTypeProperties(NSBitmapImageFileType.Png, null);
                                            if (pngData != null)
                                            {
                                                // The second argument asks for an atomic write, so a
                                                // half-written PNG is not left at extractDest.
                                                pngData.Save(extractDest, true);
                                                log.Debug($"Icon saved successfully as PNG (80x80): {extractDest}");
                                            }
                                            else
                                            {
                                                log.Debug($"Failed to convert resized NSImage to PNG data for {appBundlePath}");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        log.Debug($"Failed to convert resized NSImage to TIFF data for {appBundlePath}");
                                    }
                                }

                                // Success is judged only by the file existing, which also accepts
                                // a file left by an earlier run if this save failed.
                                if (File.Exists(extractDest))
                                {
                                    gameSignature.DisplayIconPath = extractDest;
                                }
                                else
                                {
                                    log.Debug($"Failed to save resized icon: {extractDest}");
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error($"Error saving resized icon for {appBundlePath}: {ex.Message}");
                            }
                            finally
                            {
                                // Both images are disposed whether drawing succeeded or threw.
                                appIcon?.Dispose();
                                resizedIcon?.Dispose();
                            }
                        }
                    }

                    // extractStatus is set only here. When IconForFile returned null, an icon
                    // saved earlier at this path still counts.
                    if (File.Exists(extractDest))
                    {
                        gameSignature.DisplayIconPath = extractDest;
                        extractStatus = true;
                    }
                    else
                    {
                        log.Debug($"No Icon is created for {extractDest}");
                    }
                }
                catch (Exception ex)
                {                    
                    // The signature is formatted through its ToString.
                    log.ErrorFormat("Icon extract failed {0}: {1}", gameSignature, ex);
                }
            }

            return extractStatus;
        }

        /// <summary>
        /// Copies iconSourcePath to &lt;EntryGUID&gt;.ico when its extension is .ico, .jpg, .jpeg
        /// or .png, in any case. The bytes are not converted, so a PNG source gives PNG data under
        /// a .ico name. Returns false for a missing source, a missing or unsupported extension, or
        /// a failed copy.
        /// </summary>
        public bool ExtractIconDisplayPath(GameSignature gameSignature, string iconDirectory, string iconSourcePath)
        {
            if(!File.Exists(iconSourcePath))
            {
                return false;
            }

            bool extractStatus = false;

            try
            {
                string extractDest = Path.Combine(iconDirectory, gameSignature.EntryGUID.ToString() + ".ico");
                // ensure directory exists
                if (!Directory.Exists(iconDirectory))
                {
                    // The directory is created before the extension check, so it can be created
                    // even when nothing is copied.
                    Directory.CreateDirectory(iconDirectory);
                }
                string sourceIconExt = Path.GetExtension(iconSourcePath);
                // verify we can extract
                if (!string.IsNullOrEmpty(sourceIconExt))
                {
                    string lowersourceIconExt = sourceIconExt.ToLower();
                    if (lowersourceIconExt == ".ico" || lowersourceIconExt == ".jpg" || lowersourceIconExt == ".png" || lowersourceIconExt == ".jpeg")
                    {
                        try
                        {
                            File.Copy(iconSourcePath, extractDest, overwrite: true);
                            gameSignature.DisplayIconPath = extractDest;
                            extractStatus = true;
                        }
                        catch (Exception ex)
                        {
                            extractStatus = false;
                        }
                    }
                    else
                    {
                        log.DebugFormat("No Icon is created - extension is not supported: {0}", sourceIconExt);
                        extractStatus = false;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Icon extract failed: {0}", ex);
            }

            return extractStatus;
        }

        /// <summary>
        /// Looks for runescape/jagexappletviewer.png in the directory two levels above LaunchExe.
        /// Unlike the copy routes, it converts the PNG into a real icon.
        /// </summary>
        bool ExtractIconDisplayPathForRunescape(GameSignature gameSignature, string iconDirectory)
        {
            bool extractStatus = false;
            try
            {
                // folder structure:
                // [RuneScape]\Games\5\JagexLauncher.exe
                // [RuneScape]\Games\runescape\jagexappletviewer.png
                string parentFolder = Path.GetDirectoryName(Path.GetDirectoryName(gameSignature.LaunchExe));
                // If no grandparent directory can be derived from LaunchExe, the lookup is skipped
                // and the method returns false.
                if (!String.IsNullOrEmpty(parentFolder))
                {
                    string jagexIconPath = Path.Combine(parentFolder, @"runescape", "jagexappletviewer.png");
                    if (File.Exists(jagexIconPath))
                    {
                        // extract and return
                        string extractDest = Path.Combine(iconDirectory, gameSignature.EntryGUID.ToString() + ".ico");
                        // ensure directory exists
                        if (!Directory.Exists(iconDirectory))
                        {
                            Directory.CreateDirectory(iconDirectory);
                        }
                        // extract only if icon is not already there
                        if (!File.Exists(extractDest))
                        { 
                            using (FileStream fs = File.OpenWrite(extractDest))
                            {
                                // The PNG is loaded as a Bitmap and turned into an icon through a
                                // GDI icon handle before being written to the stream.
                                using (var icoFile = Icon.FromHandle(((Bitmap)Bitmap.FromFile(jagexIconPath)).GetHicon()))
                                {
                                    icoFile.Save(fs);
                                }
                            }
                        }
                        gameSignature.DisplayIconPath = extractDest;
                        extractStatus = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and reported as false, so the caller goes on to its later
                // routes.
                log.Error("Extracting icon for Runescape failed: " + ex.Message);
            }
            return extractStatus;
        }

        private bool ExtractIconFromSteamRegistry(GameSignature gameSignature, string iconDirectory)
        {
            if (string.IsNullOrEmpty(gameSignature.RegistryKey))
            {
                return false;
            }

            string sourceIconExe = null;
            string.IsNullOrEmpty(sourceIconExe);
            bool extractStatus = false;
            if (!String.IsNullOrEmpty(sourceIconExe) && File.Exists(sourceIconExe))
            {
                extractStatus = ExtractIconDisplayPath(gameSignature, iconDirectory, sourceIconExe);
            }
            return extractStatus;
        }
    }
}
