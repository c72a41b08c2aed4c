using System;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Marks a member whose name must stay as written.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DoNotObfuscateAttribute : Attribute
    {
    }
}
