/*
 * Enums for vessel tracking: which vehicle a resource belongs to, how a vessel is classified, the
 * lifecycle events that bound it, and transition effects.
 */
namespace EliteG19s
{
    internal enum VehicleResourceKind
    {
        None,
        MainShip,
        RegularSrv,
        PlayerVessel,
        Fighter
    }

    internal enum VesselClassificationKind
    {
        None,
        Pending,
        ActiveVessel,
        DeployedVessel,
        GenuineFighter
    }

    internal enum VesselLifecycleBoundary
    {
        /// <summary>
        /// LaunchSRV and RegularSRVLaunch alias RegularSrvLaunch, value 3, so all three compare
        /// equal.
        /// </summary>
        LoadGame = 0,
        Reset = 1,
        Taxi = 2,
        RegularSrvLaunch = 3,
        LaunchSRV = RegularSrvLaunch,
        RegularSRVLaunch = RegularSrvLaunch,
        Dock = 4
    }

    internal enum VesselTransitionEffect
    {
        None = 0,
        /// <summary>
        /// NoOp is another name for None, both 0.
        /// </summary>
        NoOp = None,
        ActivateVessel = 1,
        ActivateFighter = 2,
        Deploy = 3,
        Clear = 4,
        Restore = 5
    }
}
