// Stand-in for Windows.UI.Notifications.Management (UserNotificationListener) and the Windows.UI.Notifications
// types it hands out: this machine has no Windows notification center. As Windows answers when notification
// access is off for the app, access is Denied and reading the notifications fails with "access denied".
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public sealed class AppDisplayInfo { AppDisplayInfo() { } public string DisplayName { get; } = ""; }
    public sealed class AppInfo
    {
        AppInfo() { }
        public string AppUserModelId { get; } = "";
        public AppDisplayInfo DisplayInfo { get; } = null!;
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationKinds : uint { Unknown = 0, Toast = 1 }

    public static class KnownNotificationBindings { public static string ToastGeneric => "ToastGeneric"; }

    public sealed class AdaptiveNotificationText { AdaptiveNotificationText() { } public string Text { get; } = ""; }
    public sealed class NotificationBinding { NotificationBinding() { } public IReadOnlyList<AdaptiveNotificationText> GetTextElements() => []; }
    public sealed class NotificationVisual { NotificationVisual() { } public NotificationBinding? GetBinding(string templateName) => null; }
    public sealed class Notification { Notification() { } public NotificationVisual Visual { get; } = null!; }

    public sealed class UserNotification
    {
        UserNotification() { }
        public uint Id { get; }
        public Windows.ApplicationModel.AppInfo AppInfo { get; } = null!;
        public Notification Notification { get; } = null!;
    }
}

namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Unspecified = 0, Allowed = 1, Denied = 2 }

    public sealed class UserNotificationListener
    {
        UserNotificationListener() { }
        public static UserNotificationListener Current { get; } = new();

        public UserNotificationListenerAccessStatus GetAccessStatus() => UserNotificationListenerAccessStatus.Denied;
        public IAsyncOperation<UserNotificationListenerAccessStatus> RequestAccessAsync() => Async.Done(UserNotificationListenerAccessStatus.Denied);

        public IAsyncOperation<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds) =>
            Async.Fail<IReadOnlyList<UserNotification>>(new UnauthorizedAccessException("Access is denied. (0x80070005)"));
    }
}
