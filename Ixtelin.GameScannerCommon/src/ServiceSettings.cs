using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the Egid service settings.
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    [DataContract]
    public class ServiceSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Not read or written by any member of this class, and carries no DataMember, so it is
        /// neither serialized nor part of equality.
        /// </summary>
        private DateTime lastBigDataPushTimestamp;

        private bool pollingEnabled;
        private int pollingInterval;
        /// <summary>
        /// Not read or written by any member of this class, and carries no DataMember, so it is
        /// neither serialized nor part of equality.
        /// </summary>
        private int pushUpdateFrequencyDays;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceSettings"/> class.
        /// </summary>
        public ServiceSettings()
        {
            // Goes through the property setters, so PropertyChanged fires for each value that
            // differs from the field default; no handler can be attached yet, so nothing observes
            // it.
            SetDefaultValues();
        }

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Gets or sets a value indicating whether enable polling.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "pollingEnabled")]
        public bool PollingEnabled
        {
            get { return this.pollingEnabled; }
            set
            {
                // Setting the same value raises no PropertyChanged, so bindings only see real
                // changes.
                if (value == this.pollingEnabled)
                {
                    return;
                }
                this.pollingEnabled = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the polling interval.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "pollingInterval")]
        public int PollingInterval
        {
            get { return this.pollingInterval; }
            set
            {
                // Setting the same value raises no PropertyChanged, so bindings only see real
                // changes.
                if (value == this.pollingInterval)
                {
                    return;
                }
                this.pollingInterval = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Defines whether this object is equal to another.
        /// </summary>
        /// <param name="obj">The other object.</param>
        /// <returns>True if equal.</returns>
        public override bool Equals(object obj)
        {
            // Matches only the exact runtime type, so a subclass instance never equals a base
            // instance even with the same values.
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return this.Equals((ServiceSettings)obj);
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns>A <see cref="int"/> representing the hash code.</returns>
        [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
        public override int GetHashCode()
        {
            // Both properties are mutable, so the hash changes when they do; an instance moved
            // after being added to a hashed collection can no longer be found there.
            unchecked
            {
                // Wraps on overflow instead of throwing. Example: true hashes to 1, so 1 * 397 ^
                // 43200000 gives the hash for the default settings.
                return (this.PollingEnabled.GetHashCode() * 397) ^ this.PollingInterval;
            }
        }

        /// <summary>
        /// To String.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            return $"EnablePolling: {this.PollingEnabled}, PollingInterval: {this.PollingInterval}";
        }

        /// <summary>
        /// Defines whether this object is equal to another.
        /// </summary>
        /// <param name="other">The other object.</param>
        /// <returns>True if equal.</returns>
        protected bool Equals(ServiceSettings other)
        {
            // Only the two polling properties count; the unused fields do not affect equality.
            return this.PollingEnabled == other.PollingEnabled
                   && this.PollingInterval.Equals(other.PollingInterval);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Called when the class is being deserialized.
        /// </summary>
        /// <param name="context">The context.</param>
        [OnDeserializing]
        private void OnDeserialized(StreamingContext context)
        {
            // Runs before members are read in, so values absent from the data keep the defaults
            // rather than the type's zero values.
            this.SetDefaultValues();
        }

        /// <summary>
        /// Sets the default values for properties.
        /// </summary>
        private void SetDefaultValues()
        {
            // 60 * 60 * 12 * 1000 = 43200000 ms, which fits in an int.
            this.PollingEnabled = true;
            // Twelve hours in ms
            this.PollingInterval = (((60 * 60) * 12) * 1000);
        }
    }
}
