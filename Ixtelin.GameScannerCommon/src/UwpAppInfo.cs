/*
 * Holds the descriptive fields of an installed UWP app as ten string properties, which Json.NET
 * maps to camelCase names, and tells listeners when any of them changes. Every setter compares the
 * incoming value with its backing field. Only when they differ does it store the value and then
 * call OnPropertyChanged with the property's own name. Handlers therefore run synchronously inside
 * the setter, after the new value is in place, so reading the property from a handler returns the
 * updated value.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// the uwp app information definition.
    /// </summary>
    public class UwpAppInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        /// <summary>
        /// Backing store for DisplayName; in the shown code it is written only through the setter
        /// below, so every change passes the equality check.
        /// </summary>
        private string displayName;

        /// <summary>
        /// Gets or sets DisplayName.
        /// </summary>
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName
        {
            get
            {
                return this.displayName;
            }
            set
            {
                // String inequality compares contents, not references, so assigning "A" over an
                // equal "A" raises nothing. Null over null is also silent, while null over ""
                // counts as a change and notifies.
                if (value != this.displayName)
                {
                    this.displayName = value;
                    // The notification comes after the assignment; reversing these two lines would
                    // let handlers read the old value.
                    this.OnPropertyChanged(nameof(this.DisplayName));
                }
            }
        }

        private string exeFileName;

        /// <summary>
        /// Gets or sets ExeFileName.
        /// </summary>
        [JsonProperty(PropertyName = "exeFileName")]
        public string ExeFileName
        {
            get
            {
                return this.exeFileName;
            }
            set
            {
                if (value != this.exeFileName)
                {
                    this.exeFileName = value;
                    // nameof yields "ExeFileName", so subscribers must match the C# property name,
                    // not the JSON name "exeFileName".
                    this.OnPropertyChanged(nameof(this.ExeFileName));
                }
            }
        }

        private string familyName;

        /// <summary>
        /// Gets or sets FamilyName.
        /// </summary>
        [JsonProperty(PropertyName = "familyName")]
        public string FamilyName
        {
            get
            {
                return this.familyName;
            }
            set
            {
                if (value != this.familyName)
                {
                    this.familyName = value;
                    this.OnPropertyChanged(nameof(this.FamilyName));
                }
            }
        }

        private string fullName;

        /// <summary>
        /// Gets or sets FullName.
        /// </summary>
        [JsonProperty(PropertyName = "fullName")]
        public string FullName
        {
            get
            {
                return this.fullName;
            }
            set
            {
                if (value != this.fullName)
                {
                    this.fullName = value;
                    this.OnPropertyChanged(nameof(this.FullName));
                }
            }
        }

        private string installedLocation;

        /// <summary>
        /// Gets or sets InstalledLocation.
        /// </summary>
        [JsonProperty(PropertyName = "installedLocation")]
        public string InstalledLocation
        {
            get
            {
                return this.installedLocation;
            }
            set
            {
                // Setting "X" twice in a row raises exactly one event: the first call changes null
                // to "X", and the second finds the values equal and returns.
                if (value != this.installedLocation)
                {
                    this.installedLocation = value;
                    this.OnPropertyChanged(nameof(this.InstalledLocation));
                }
            }
        }

        private string logoPath;

        /// <summary>
        /// Gets or sets LogoPath.
        /// </summary>
        [JsonProperty(PropertyName = "logoPath")]
        public string LogoPath
        {
            get
            {
                return this.logoPath;
            }
            set
            {
                if (value != this.logoPath)
                {
                    this.logoPath = value;
                    this.OnPropertyChanged(nameof(this.LogoPath));
                }
            }
        }

        private string name;

        /// <summary>
        /// Gets or sets Name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                if (value != this.name)
                {
                    this.name = value;
                    this.OnPropertyChanged(nameof(this.Name));
                }
            }
        }

        private string productKind;

        /// <summary>
        /// Gets or sets ProductKind.
        /// </summary>
        [JsonProperty(PropertyName = "productKind")]
        public string ProductKind
        {
            get
            {
                return this.productKind;
            }
            set
            {
                if (value != this.productKind)
                {
                    // The field is updated whether or not anyone subscribes; the event is the
                    // setter's only other effect.
                    this.productKind = value;
                    this.OnPropertyChanged(nameof(this.ProductKind));
                }
            }
        }

        private string publisherDisplayName;

        /// <summary>
        /// Gets or sets PublisherDisplayName.
        /// </summary>
        [JsonProperty(PropertyName = "publisherDisplayName")]
        public string PublisherDisplayName
        {
            get
            {
                return this.publisherDisplayName;
            }
            set
            {
                if (value != this.publisherDisplayName)
                {
                    this.publisherDisplayName = value;
                    this.OnPropertyChanged(nameof(this.PublisherDisplayName));
                }
            }
        }

        private string publisherId;

        /// <summary>
        /// Gets or sets PublisherId.
        /// </summary>
        [JsonProperty(PropertyName = "publisherId")]
        public string PublisherId
        {
            get
            {
                return this.publisherId;
            }
            set
            {
                if (value != this.publisherId)
                {
                    this.publisherId = value;
                    this.OnPropertyChanged(nameof(this.PublisherId));
                }
            }
        }
        #endregion

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        /// <param name="propertyName">Updated propery name.</param>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // The null-conditional reads the delegate once, so with no subscribers nothing is
            // invoked. A handler removed between the check and the call cannot cause a null
            // dereference. Handlers get this instance as sender. A caller that omits the argument
            // gets its own member name through CallerMemberName, but every setter here passes the
            // name explicitly.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
