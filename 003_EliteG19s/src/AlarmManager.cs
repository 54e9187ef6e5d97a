using System.Diagnostics;
using EliteG19s.Utilities;

namespace EliteG19s;

/// <summary>
/// Keeps the commander's alarms (ship and module transfers, custom timers) in the memory, tells the
/// user with a popup and the ship's voice when one is due, and republishes them over MQTT whenever
/// the list changes.
/// </summary>
public class AlarmManager
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);
    private readonly ScreenManager screenManager;
    private readonly PopupManager popupManager;
    private readonly object sync = new();
    private System.Threading.Timer? timer;

    /// <summary>Raised on the timer thread for every alarm that became due.</summary>
    public event EventHandler<Alarm>? AlarmDue;

    public AlarmManager(ScreenManager screenManager, PopupManager popupManager)
    {
        this.screenManager = screenManager;
        this.popupManager = popupManager;
    }

    /// <summary>The current commander's alarms, kept in the memory so they are saved with it.</summary>
    private List<Alarm> CurrentAlarms
    {
        get
        {
            var memory = screenManager.MemoryManager?.Memory;
            if (memory == null)
                return [];
            return memory.Alarms ??= [];
        }
    }

    /// <summary>A snapshot of the pending alarms, soonest first.</summary>
    public IEnumerable<Alarm> Alarms
    {
        get
        {
            lock (sync)
                return CurrentAlarms.OrderBy(a => a.TimeUtc).ToList();
        }
    }

    /// <summary>Starts watching the alarms stored in the commander's memory.</summary>
    public void Load()
    {
        timer ??= new System.Threading.Timer(_ => CheckAlarms(), null, CheckInterval, CheckInterval);
        OnAlarmsChanged(save: false);
    }

    public void AddAlarm(Alarm alarm)
    {
        if (alarm == null)
            return;
        lock (sync)
            CurrentAlarms.Add(alarm);
        Trace.TraceInformation($"Alarm added: {alarm.Type} {alarm.Name} at {alarm.TimeUtc:O}");
        OnAlarmsChanged(save: true);
    }

    public bool RemoveAlarm(Alarm alarm)
    {
        bool removed;
        lock (sync)
            removed = CurrentAlarms.Remove(alarm);
        if (removed)
            OnAlarmsChanged(save: true);
        return removed;
    }

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private void CheckAlarms()
    {
        List<Alarm> due;
        lock (sync)
        {
            var now = DateTime.UtcNow;
            due = CurrentAlarms.Where(a => a.TimeUtc <= now).ToList();
            if (due.Count == 0)
                return;
            CurrentAlarms.RemoveAll(due.Contains);
        }
        foreach (var alarm in due)
            Notify(alarm);
        OnAlarmsChanged(save: true);
    }

    private void Notify(Alarm alarm)
    {
        string text = alarm.Type switch
        {
            AlarmType.Ship or AlarmType.Module when !string.IsNullOrEmpty(alarm.Destination) => $"{alarm.Name} has arrived at {alarm.Destination}.",
            AlarmType.Ship or AlarmType.Module => $"{alarm.Name} has arrived.",
            _ => string.IsNullOrEmpty(alarm.Destination) ? $"Alarm: {alarm.Name}" : $"Alarm: {alarm.Name}, {alarm.Destination}"
        };
        Trace.TraceInformation("Alarm due: " + text);
        try
        {
            AlarmDue?.Invoke(this, alarm);
            popupManager?.ShowMessage<EliteG19s.Animations.AlarmAnimation, EliteG19s.Animations.AlarmAnimation>(alarm);
            screenManager.SpaceTrafficManager?.AddShipChatter(new LiteralSpeechMessage(text), screenManager.ExitAppCancellationToken)?.FireAndForget();
        }
        catch (Exception ex)
        {
            Trace.TraceError("AlarmManager: telling the user failed: " + ex.Message);
        }
    }

    private void OnAlarmsChanged(bool save)
    {
        if (save)
            screenManager.MemoryManager?.Save();
        screenManager.MqttManager?.PublishAlarms()?.FireAndForget();
    }
}
