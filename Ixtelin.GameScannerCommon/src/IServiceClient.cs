using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// The interface for the protocol service client.
    /// This class is used to connect the client application to the service.
    /// Enables multiple clients on the same machine to connect to the same service instance.
    /// </summary>
    public interface IServiceClient
    {
        #region Properties

        /// <summary>
        /// Lock that must be held around connect and disconnect calls.
        /// </summary>
        public ReaderWriterLockSlim ServiceLock { get; }
        /// <summary>
        /// Helper used to check and control the Windows service.
        /// </summary>
        public IServicesHelper ServicesHelper { get; }

        #endregion

        /// <summary>
        /// Connect with the service
        /// </summary>
        /// <remarks>_lock must be locked before calling this function.</remarks>
        Task<bool> ConnectToServiceAsync();

        /// <summary>
        /// Disconnects from the service and clean up.
        /// Unregisters all registered callbacks(raw web socket events),
        /// and closes the underlying MessagePack Rpc web socket.
        /// </summary>
        /// <remarks>
        /// This function clears all registered callbacks.
        /// Should set callback flags to false followed by calling this function.
        /// All asynchronous tasks should be cancelled before this function.
        /// _lock must be locked before calling this function.
        /// </remarks>
        Task DisconnectFromServiceAsync();

        /// <summary>
        /// Indicates current connection state with the service
        /// </summary>
        /// <returns>Whether the client is connected to the service.</returns>
        bool IsConnected();
    }
}
