namespace SpaceTrafficControl.Navigation;

// Constructors of the identity structs; each normalizes its name (blank becomes null).
public readonly partial struct NavigationSystemIdentity
{
    public NavigationSystemIdentity(long? id64, string? name)
    {
        Id64 = id64;
        Name = Normalize(name);
    }
}

public readonly partial struct NavigationBodyIdentity
{
    public NavigationBodyIdentity(long? id64, int? bodyId, string? name)
    {
        Id64 = id64;
        BodyId = bodyId;
        Name = Normalize(name);
    }
}

public readonly partial struct NavigationPortIdentity
{
    public NavigationPortIdentity(long? stationId, string? name)
    {
        StationId = stationId;
        Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }
}
