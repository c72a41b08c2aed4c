using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Converts the DateTime properties of a GameSignature to and from their text form.
    /// </summary>
    public class DateConverter : DateTimeConverter
    {
    }
}
