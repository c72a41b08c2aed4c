namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that the compiler can emit a null value for a given type in a context where
    /// nullable references are disabled (such as in an existing codebase that has not yet been
    /// updated to be nullable-aware). The runtime has no current behavior in respect to this attribute.
    /// </summary>
    /// <remarks>
    /// Used by the compiler to track metadata that is useful to improving the compiler's diagnostic
    /// messages, specifically to allow error messages around argument nullability to include type
    /// annotations in command-line style so users understand warnings better.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one flag for each part of the annotated type.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// One flag covers the whole type; it is stored as an array of one item.
        /// </summary>
        public NullableAttribute(byte flag)
        {
            this.NullableFlags = new byte[] { flag };
        }

        /// <summary>
        /// Stores the array passed in without copying it.
        /// </summary>
        public NullableAttribute(byte[] flags)
        {
            this.NullableFlags = flags;
        }
    }
}
