/*
 * Declares an empty class with no members, state or behaviour.
 */
namespace PhoneExtender.Interfaces
{
    public class INotificationModel
    {
    }
}
