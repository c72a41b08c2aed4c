namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that the marked type was auto-generated.
    /// </summary>
    // Internal because this polyfill attribute is just relevant for the assembly it was created for and shouldn't leak to its consumers.
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
