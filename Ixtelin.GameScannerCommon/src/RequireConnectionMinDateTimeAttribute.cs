using System;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// A special RequireConnectionAttribute that converts a null value for one or more of the also parameters
    /// into DateTime.MinValue.
    /// </summary>
    public class RequireConnectionMinDateTimeAttribute : RequireConnectionAttribute
    {
        /// <summary>
        /// Attribute arguments cannot be DateTime constants, so null is passed in and replaced
        /// here. Arguments that are not null are kept as passed.
        /// </summary>
        public RequireConnectionMinDateTimeAttribute(object timedOutDefaultValue, object serviceNotInstalledDefaultValue, object serviceNotReachableDefaultValue)
            : base(timedOutDefaultValue, serviceNotInstalledDefaultValue, serviceNotReachableDefaultValue)
        {
            if (timedOutDefaultValue == null)
            {
                TimedOutDefaultValue = DateTime.MinValue;
            }
            if (serviceNotInstalledDefaultValue == null)
            {
                ServiceNotInstalledDefaultValue = DateTime.MinValue;
            }
            if (serviceNotReachableDefaultValue == null)
            {
                ServiceNotReachableDefaultValue = DateTime.MinValue;
            }
        }
    }
}
