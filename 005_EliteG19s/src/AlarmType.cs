/*
 * Lists the kinds of alarm that the remote control service's AddAlarm accepts.
 */
namespace EliteG19s {
    public enum AlarmType {
        Module,
        Ship,
        Custom,
    }
}
