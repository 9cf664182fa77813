/*
 * Declares four severity levels and the interface that delivers notifications.
 */
namespace Zenlavia.Core;

public enum Severity { Info, Warning, Error, Critical }

public interface INotifier { void Notify(AppNotification notification); }
