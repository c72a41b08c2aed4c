using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    // Game info serialized while running the Product Development shell shall contain the additional, intermediate GameRender information field
    public interface IExtendedGameInfoProductDeveloper : IExtendedGameInfoCommon, INotifyPropertyChanged
    {
        #region Additional Members

        // An additional, colon-separated String list of game render references. This is used for the product development part only.
        string GameRenders { get; set; }

        #endregion
    }
}
