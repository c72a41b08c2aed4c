namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Specifies the default nullability of the references within the annotated type or member.
    /// The runtime has no current behavior in respect to this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability flag for the annotated member.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            this.Flag = flag;
        }
    }
}
