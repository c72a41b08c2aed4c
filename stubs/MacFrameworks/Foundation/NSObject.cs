// Stand-in for the macOS Foundation framework on Linux: a small managed version of the few
// Foundation types this project calls, so the macOS code builds and runs here.
using System;
using System.Globalization;

namespace Foundation
{
    /// <summary>Base of every Foundation/AppKit object. Equality is by reference unless a subclass says otherwise.</summary>
    public class NSObject : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>An immutable string, equal to any other NSString with the same characters.</summary>
    public sealed class NSString : NSObject, IEquatable<NSString>
    {
        private readonly string value;

        public NSString(string str)
        {
            value = str ?? throw new ArgumentNullException(nameof(str));
        }

        public bool Equals(NSString other) => other != null && string.Equals(value, other.value, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as NSString);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(value);

        public override string ToString() => value;
    }

    /// <summary>A boxed number (integer, real or boolean), equal to another NSNumber holding the same value.</summary>
    public sealed class NSNumber : NSObject, IEquatable<NSNumber>
    {
        private readonly object value;

        public NSNumber(int value) { this.value = (long)value; }
        public NSNumber(long value) { this.value = value; }
        public NSNumber(double value) { this.value = value; }
        public NSNumber(bool value) { this.value = value; }

        public bool Equals(NSNumber other) => other != null && value.Equals(other.value);

        public override bool Equals(object obj) => Equals(obj as NSNumber);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString()
        {
            switch (value)
            {
                case bool b: return b ? "1" : "0";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Marks a managed class with the name it would be registered under in the Objective-C runtime.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
