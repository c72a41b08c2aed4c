/*
 * Marker attribute with no data that can be placed only on classes; only its presence counts.
 */
using System;

namespace Ixtelin.GameManagerServiceLib
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class ExcludeGameScanningStrategyAttribute : System.Attribute
    {
        public ExcludeGameScanningStrategyAttribute() : base() { }
    }
}
