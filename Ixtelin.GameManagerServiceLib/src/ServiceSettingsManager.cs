/*
 * Loads ServiceSettings from an XML file and tells subscribers about every change. The constructor
 * checks the serializers and reads at once. Each read moves the property-changed handler from the
 * old settings object to the new one and falls back to defaults written to disk when nothing was
 * loaded. It then raises the update event. After that, any property change on the current settings
 * raises the event again. SaveSettings writes the current object back, creating the directory when
 * needed, and logs failures instead of throwing.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using Ixtelin.GameScannerCommon;
    using System;
    using System.ComponentModel;
    using System.IO;

    public class ServiceSettingsManager : IServiceSettingsManager
    {
        private readonly string fullSettingsFilePath;
        private readonly log4net.ILog logger;
        private readonly ISerializers serializers;
        private ServiceSettings settings;

        /// <summary>
        /// Null serializers throw before any disk access. The read at the end raises the update
        /// event during construction, before any caller can have subscribed.
        /// </summary>
        public ServiceSettingsManager([Unity.DependencyAttribute("ServiceSettingsFilePath")] string fullSettingsFilePath, ISerializers serializers, log4net.ILog logger)
        {
            this.serializers = serializers;
            this.logger = logger;
            this.fullSettingsFilePath = fullSettingsFilePath;

            if (this.serializers == null)
            {
                throw new NullReferenceException("Serializers is null.");
            }

            if (this.serializers.XmlSerializer == null)
            {
                throw new NullReferenceException("XmlSerializer is null.");
            }

            ReadServiceSettingsFile();
        }

        public event EventHandler<ServiceSettingsUpdatedEventArgs> ServiceSettingsUpdatedEvent;

        public ServiceSettings ServiceSettings => settings;

        public ServiceSettings ReadServiceSettingsFile()
        {
            logger?.Debug("Reading ServiceSettings");

            // Unhooking first means that afterwards only the object loaded by this call raises
            // updates.
            if (settings != null)
            {
                settings.PropertyChanged -= OnServiceSettingsPropertyChanged;
            }

            // If the file is missing on a later call, the object already in memory is kept and
            // hooked again below; defaults are created only when nothing is loaded at all.
            if (File.Exists(fullSettingsFilePath))
            {
                settings = serializers.XmlSerializer.DeserializePath<ServiceSettings>(fullSettingsFilePath, false);
            }

            if (settings == null)
            {
                settings = new ServiceSettings();

                try
                {
                    string path = Path.GetDirectoryName(fullSettingsFilePath);
                    // Example: a bare name such as settings.xml has an empty directory part, so
                    // this throws, the catch logs it, and the defaults stay in memory without
                    // being written.
                    if (string.IsNullOrEmpty(path))
                    {
                        throw new DirectoryNotFoundException(string.Format("Failed to extract directory from settings file path: {0}", fullSettingsFilePath ?? string.Empty));
                    }

                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    // Now that we've created the directory, create the file as well.
                    serializers.XmlSerializer.Serialize(settings, fullSettingsFilePath);
                }
                catch (Exception ex)
                {
                    logger?.Error("Creating the directory for the settings file threw an exception: " + ex.Message, ex);
                }
            }

            if (settings != null)
            {
                settings.PropertyChanged += OnServiceSettingsPropertyChanged;
            }

            logger?.Debug($"ServiceSettings: {settings}");

            // Raised on every read, whether or not anything changed.
            NotifyServiceSettingsUpdated(settings);
            return settings;
        }

        /// <summary>
        /// Writes the current object without raising the update event.
        /// </summary>
        public void SaveSettings()
        {
            if (settings == null)
            {
                logger?.Warn("Trying to save ServiceSettings when it's null");
                return;
            }

            try
            {
                string path = Path.GetDirectoryName(fullSettingsFilePath);
                if (string.IsNullOrEmpty(path))
                {
                    throw new DirectoryNotFoundException(string.Format("Failed to extract directory from settings file path: {0}", fullSettingsFilePath ?? string.Empty));
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                serializers.XmlSerializer.Serialize(settings, fullSettingsFilePath);
            }
            catch (Exception ex)
            {
                logger?.Error("Error saving service settings: " + ex.Message, ex);
            }
        }

        private void NotifyServiceSettingsUpdated(ServiceSettings newSettings)
        {
            ServiceSettingsUpdatedEvent?.Invoke(this, new ServiceSettingsUpdatedEventArgs(newSettings));
        }

        /// <summary>
        /// Any property change reports the whole current settings object; the name of the changed
        /// property is not passed on.
        /// </summary>
        private void OnServiceSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyServiceSettingsUpdated(settings);
        }
    }
}
