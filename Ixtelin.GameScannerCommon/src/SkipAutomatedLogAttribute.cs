/*
 * Marker attribute; both logging interception behaviors skip methods that carry it.
 */
using System;

namespace Ixtelin.GameScannerCommon
{
    public class SkipAutomatedLogAttribute : Attribute
    {
        public SkipAutomatedLogAttribute()
        {

        }
    }
}
