/*
 * Turns an AddAlarm remote command into a call to RemoteControl.AddAlarm. The alarm type, name and
 * destination come from the JSON parameters, and the due time is resolved to UTC from one of three
 * inputs, checked in a fixed priority order. The reply echoes the resolved time as an ISO 8601
 * round-trip string.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using EliteG19s.Service;
using Newtonsoft.Json.Linq;

namespace EliteG19s.RemoteCommands.Handlers;

public class AddAlarmCommandHandler : RemoteCommandHandler
{
    public override string CommandName => "AddAlarm";

    public override string ExamplePayload => "{\"type\": \"Custom\", \"name\": \"Alarm Name\", \"destination\": \"System Name\", \"secondsFromNow\": 60}";

    public override Task<object> HandleCommandAsync(RemoteControl remoteControl, JObject parameters)
    {
        if (remoteControl == null) throw new ArgumentNullException(nameof(remoteControl));

        var type = PropAsString(parameters, "type", AlarmType.Custom.ToString());
        // Parsing ignores case, so "custom" matches Custom. Any text that fails to parse falls
        // back to Custom instead of failing the command.
        if (!Enum.TryParse<AlarmType>(type, true, out var alarmType))
        {
            alarmType = AlarmType.Custom;
        }

        var alarmName = PropAsString(parameters, "name", string.Empty);
        var destination = PropAsString(parameters, "destination", string.Empty);

        // The time is resolved before AddAlarm is called, so a payload with no usable time throws
        // and no alarm is added.
        var targetUtc = ResolveTargetUtc(parameters);
        remoteControl.AddAlarm(alarmType, alarmName, destination, targetUtc);

        return Task.FromResult<object>(new
        {
            targetUtc = targetUtc.ToString("o", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// The priority is secondsFromNow, then timeUtc, then timeLocal, and the first usable one wins.
    /// secondsFromNow defaults to -1, so a missing value and a negative value both fall through,
    /// while 0 means now; for example, 60 gives UtcNow plus one minute.
    /// </summary>
    private DateTime ResolveTargetUtc(JObject parameters)
    {
        // First try seconds from now
        var secondsFromNow = PropAsInt(parameters, "secondsFromNow", -1);
        if (secondsFromNow >= 0)
        {
            return DateTime.UtcNow.AddSeconds(secondsFromNow);
        }

        // Then UTC
        var timeUtc = PropAsString(parameters, "timeUtc", string.Empty);
        // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal converts
        // a string with an offset, so a time with +02:00 comes back two hours earlier.
        if (!string.IsNullOrWhiteSpace(timeUtc) &&
            DateTime.TryParse(timeUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedUtc))
        {
            return parsedUtc;
        }

        // Then Local
        var timeLocal = PropAsString(parameters, "timeLocal", string.Empty);
        if (!string.IsNullOrWhiteSpace(timeLocal) &&
            DateTime.TryParse(timeLocal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedLocal))
        {
            // The string is read as machine local time and then converted, so this branch also
            // returns UTC.
            return parsedLocal.ToUniversalTime();
        }
            
        throw new ArgumentException("An alarm requires either secondsFromNow, timeUtc, or timeLocal.");
    }
}
