/*
 * Results of a location lookup: success, a mocked position, or why none came.
 */
namespace JalmeRix.Service
{
    public enum LocationReply
    {
        OK,
        IsMock,
        Exception,
        NotSupported,
        Disabled,
        NoPermission
    }
}
