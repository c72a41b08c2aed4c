/*
 * Yes or no support flag; the default value, zero, is NO.
 */
namespace Ixtelin.GameScannerCommon
{
    public enum SupportType
    {
        NO,
        YES
    }
}
