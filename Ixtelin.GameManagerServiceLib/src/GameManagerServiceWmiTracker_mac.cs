/*
 * Holds a timestamped wrapper for CIM instances, plus the query dialect and namespace strings as
 * public static fields.
 */
using System;
using System.Management;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    internal class CimEventQueueData
    {
        public CimEventQueueData(CimInstance cimInstance)
        {
            this.CimInstance = cimInstance;
            // Captures local time, not UTC, when the wrapper is constructed.
            this.DateTime = DateTime.Now;
        }

        public CimInstance CimInstance { get; }
        public DateTime DateTime { get; }
    }

    static class CimExtensions
    {
        public static string QueryDialect = "WQL";
        public static string WmiNamespace = "root\\cimv2";
    }
}
