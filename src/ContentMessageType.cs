/*
 * Enumerates five content message kinds, from Splash through CheckInternet.
 */
namespace OBLAVAN.DeviceRecovery.Managers
{
    public enum ContentMessageType
    {
        Splash,
        Start,
        Complete,
        Error,
        CheckInternet
    }
}
