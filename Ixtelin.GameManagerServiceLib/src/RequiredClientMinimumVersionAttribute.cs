/*
 * Marks a method with a minimum client version number; AttributeUsage restricts it to methods, and
 * the number is stored as given.
 */
using System;

namespace Ixtelin.GameManagerServiceLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class RequiredClientMinimumVersionAttribute : Attribute
    {
        public RequiredClientMinimumVersionAttribute(int requiredClientMinimumVersion)
        {
            RequiredClientMinimumVersion = requiredClientMinimumVersion;
        }

        public int RequiredClientMinimumVersion { get; set; }
    }
}
