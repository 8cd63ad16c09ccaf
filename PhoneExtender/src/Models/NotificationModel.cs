/*
 * An empty model with no members or behavior.
 */
namespace PhoneExtender.Models
{
    public class NotificationModel
    {
        public NotificationModel() {
        }
    }
}
