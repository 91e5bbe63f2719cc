/*
 * Reports whether the app is currently locked behind its passcode.
 */
namespace JalmeRix.Security
{
    public interface ILock
    {
        bool IsPasscodeLocked();
    }
}
