/*
 * Notification provider: schedules, shows and cancels local notifications, sets and unsets tags,
 * binds an account id, and reports server, token and context values with its push protocol.
 */
namespace CalteTro
{
    public enum NotificationProviderProtocol
    {
        GCM, // Google
        APN, // Apple
        TEST
    }

    public interface INotificationProvider
    {
        void CancelAllScheduledLocalNotifications();

        void CancelScheduledLocalNotification(int notificationId);

        int ScheduleLocalNotification(string title, string message, int msec);

        void ShowLocalNotification(string title, string message);

        void SetTag(string tag);

        void SetTags(string[] tags);

        void UnsetTag(string tag);

        void UnsetTags(string[] tags);

        void SetAccountId(string accountId);

        string ServerId { get; }

        string TokenId { get; }

        string Context { get; }

        NotificationProviderProtocol Protocol { get; }
    }
}
