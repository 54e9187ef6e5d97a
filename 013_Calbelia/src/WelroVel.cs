/*
 * Declares enums for device kind, orientation and result codes, and an interface notified of
 * device arrival and removal, string-id taps and focus changes.
 */
namespace Calbelia {
    
    public enum ArxDeviceType
    {
        NONE = 0,
        IPhone = 1,
        /// <summary>
        /// Evaluates to 2, so device values run 0 to 7 without gaps and are not bit flags.
        /// </summary>
        IPad = 1 << 1,
        AndroidSmall = 3,
        AndroidNormal = 4,
        AndroidLarge = 5,
        AndroidXLarge = 6,
        AndroidOther = 7,
    }
    
    public enum ArxDisplayMode
    {
        Portrait = 1,
        Landscape = 1 << 4,
        /// <summary>
        /// Shares 1 with Portrait, so converting 1 to text may yield either name.
        /// </summary>
        PRIMARY = Portrait,
    }
    
    public enum ArxErrorCodes
    {
        Success = 0,
        WrongParameterFormat = 1,
        /// <summary>
        /// Evaluates to 2, keeping codes 0 to 9 contiguous.
        /// </summary>
        NullParameterNotSupported = 1 << 1,
        WrongFilePath = 3,
        SDKNotInitialized = 4,
        SDKAlreadyInitialized  = 5,
        ConnectionWithLGSBroken = 6,
        CouldNotCreateWorkerThread = 7,
        MemoryCopyFail= 8,
        UnknownError = 9,
    }
    
    public interface IArxManager
    {
        void Initialize();
        void DeviceArrived(ArxDeviceType deviceType);
        void DeviceRemoved();
        void OnTap(string id);
        void OnAppFocus(ArxDisplayMode displayMode);
        void OnAppBlur();
    }
    
}
