/*
 * Class attribute that tags a type with a ScanPriority; the parameterless form gives Lowest, and
 * the value cannot change after construction.
 */
using System;

namespace Ixtelin.GameManagerServiceLib
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class GameScanStrategyPriorityAttribute : System.Attribute
    {
        public GameScanStrategyPriorityAttribute(ScanPriority priority)
        {
            Priority = priority;
        }
        public GameScanStrategyPriorityAttribute()
        {
            Priority = ScanPriority.Lowest;
        }
        public ScanPriority Priority { get; private set; }
    }
}
