/*
 * Marks a method with three fallback values, one each for a timeout, a service that is not
 * installed and a service that cannot be reached. Public setters let subclasses replace them after
 * construction.
 */
using System;

namespace Ixtelin.GameScannerCommon
{
    [AttributeUsage(AttributeTargets.Method)]
    public class RequireConnectionAttribute : Attribute
    {
        public RequireConnectionAttribute(
            object timedOutDefaultValue, 
            object serviceNotInstalledDefaultValue, 
            object serviceNotReachableDefaultValue
            )
        {
            TimedOutDefaultValue = timedOutDefaultValue;
            ServiceNotInstalledDefaultValue = serviceNotInstalledDefaultValue;
            ServiceNotReachableDefaultValue = serviceNotReachableDefaultValue;
        }


        public object ServiceNotInstalledDefaultValue { get; set; }
        public object ServiceNotReachableDefaultValue { get; set; }
        public object TimedOutDefaultValue { get; set; }
    }
}
