/*
 * Holds the analytics server root address and the analytics client name as static read-only
 * strings.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class GMSConstant
    {
        #region Analytics
        public static readonly string AnalyticsServerRoot = "https://analytics.example";
        public static readonly string AnalyticsClientName = "gms";
        #endregion
        
    }
}
