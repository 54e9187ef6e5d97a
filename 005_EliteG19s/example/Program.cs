using System.Dynamic;
using EliteG19s.VoiceAttack;

// Hosts the plug-in the way the voice-command host does: VA_Init1 once, then VA_Invoke1 per command
// ("volume|40", "status", ...), each talking to the running program over its pipe.
// Usage: mono VAHostExample.exe "volume|40" status
var proxy = new VAProxy();
VAEliteG19s.VA_Init1(proxy);
foreach (var command in args)
{
    proxy.Context = command;
    VAEliteG19s.VA_Invoke1(proxy);
}
foreach (var variable in proxy.Variables)
    Console.WriteLine($"{variable.Key} = {variable.Value}");
VAEliteG19s.VA_Exit1(proxy);

/// <summary>The host's proxy object: the command context, the log and the profile variables (Set*/Get*).</summary>
public class VAProxy : DynamicObject
{
    public string Context { get; set; }
    public SortedDictionary<string, object> Variables { get; } = new();

    public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
    {
        result = null;
        if (binder.Name == "WriteToLog")
            Console.WriteLine($"[{args[1]}] {args[0]}");
        else if (binder.Name.StartsWith("Set"))
            Variables[(string)args[0]] = args[1];
        else if (binder.Name.StartsWith("Get"))
            result = Variables.TryGetValue((string)args[0], out var value) ? value : null;
        else
            return false;
        return true;
    }
}
