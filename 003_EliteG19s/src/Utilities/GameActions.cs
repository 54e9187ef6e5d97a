/*
 * Holds one process-wide list of action names, written as plain string literals and grouped under
 * category comments: ship flight, landing thrusters, utility, SRV, targeting, weapons, AI crew,
 * scanners, power, UI and on-foot controls. The file does no lookup, mapping or validation. Each
 * entry is only a string, so its exact spelling and case are all that identify it. Enumerating the
 * list yields entries in the order they are written here.
 */
using System.Collections.Generic;

namespace EliteG19s.Utilities
{
    /// <summary>
    /// List of game actions that can be used in the application.
    /// </summary>
    public static class GameActions
    {
        /// <summary>
        /// The field is readonly, but that fixes only the reference, not the List. Any caller can
        /// add, remove or reorder entries, and every other reader sees the change. The initializer
        /// runs once per process, before the field is first used. Entries keep the exact casing and
        /// underscores of their identifiers, such as YawToRollMode_FAOff, so an ordinal comparison
        /// against them must match case for case.
        /// </summary>
        public static readonly List<string> All = new List<string> {
            // General controls
            "YawLeftButton",
            "YawRightButton",
            "YawToRollMode_FAOff",
            "YawToRollButton",
            "RollLeftButton",
            "RollRightButton",
            "PitchUpButton",
            "PitchDownButton",
            "LeftThrustButton",
            "RightThrustButton",
            "UpThrustButton",
            "DownThrustButton",
            "ForwardThrustButton",
            "BackwardThrustButton",
            "UseAlternateFlightValuesToggle",
            "ForwardKey",
            "BackwardKey",

            "SetSpeedMinus100",
            "SetSpeedMinus75",
            "SetSpeedMinus50",
            "SetSpeedMinus25",
            "SetSpeedZero",
            "SetSpeed25",
            "SetSpeed50",
            "SetSpeed75",
            "SetSpeed100",

            // Landing thrusters
            "YawLeftButton_Landing",
            "YawRightButton_Landing",
            "PitchUpButton_Landing",
            "PitchDownButton_Landing",
            "RollLeftButton_Landing",
            "RollRightButton_Landing",
            "LeftThrustButton_Landing",
            "RightThrustButton_Landing",
            "UpThrustButton_Landing",
            "DownThrustButton_Landing",
            "ForwardThrustButton_Landing",
            "BackwardThrustButton_Landing",

            // Utility actions
            "ToggleFlightAssist",
            "UseBoostJuice",
            "HyperSuperCombination",
            "Supercruise",
            "Hyperspace",
            "NightVisionToggle",

            "LandingGearToggle",
            "ShipSpotLightToggle",

            "OrbitLinesToggle",

            // SRV controls
            "SteerLeftButton",
            "SteerRightButton",
            "BuggyRollLeftButton",
            "BuggyRollRightButton",
            "BuggyPitchUpButton",
            "BuggyPitchDownButton",
            "VerticalThrustersButton",
            "IncreaseSpeedButtonMax",
            "DecreaseSpeedButtonMax",
            "IncreaseSpeedButtonPartial",
            "DecreaseSpeedButtonPartial",
            "SelectTarget_Buggy",
            "BuggyTurretYawLeftButton",
            "BuggyTurretYawRightButton",
            "BuggyTurretPitchUpButton",
            "BuggyTurretPitchDownButton",
            "ToggleDriveAssist",
            "AutoBreakBuggyButton",
            "BuggyToggleReverseThrottleInput",
            "BuggyPrimaryFireButton",
            "BuggySecondaryFireButton",

            // Wing management
            "SelectTarget",
            "CycleNextTarget",
            "CyclePreviousTarget",
            "SelectHighestThreat",
            "CycleNextHostileTarget",
            "CyclePreviousHostileTarget",
            "TargetWingman0",
            "TargetWingman1",
            "TargetWingman2",
            "SelectTargetsTarget",
            "WingNavLock",

            // Weapon controls
            "PrimaryFire",
            "SecondaryFire",
            "CycleFireGroupNext",
            "CycleFireGroupPrevious",

            "DeployHardpointToggle",
            "UseShieldCell",
            "FireChaffLauncher",

            "MultiCrewPrimaryFire",
            "MultiCrewSecondaryFire",

            "MultiCrewPrimaryUtilityFire",
            "MultiCrewSecondaryUtilityFire",

            // Miscellaneous controls
            "DeployHeatSink",
            "ChargeECM",

            // AI Crew management
            "OrderRequestDock",
            "OrderDefensiveBehaviour",
            "OrderAggressiveBehaviour",
            "OrderFocusTarget",
            "OrderHoldFire",
            "OrderHoldPosition",
            "OrderFollow",
            "OpenOrders",

            // Discovery Scanner and Full Spectrum Scanner
            "ExplorationFSSCameraPitchIncreaseButton",
            "ExplorationFSSCameraPitchDecreaseButton",
            "ExplorationFSSCameraYawIncreaseButton",
            "ExplorationFSSCameraYawDecreaseButton",
            "ExplorationFSSZoomIn",
            "ExplorationFSSZoomOut",
            "ExplorationFSSMiniZoomIn",
            "ExplorationFSSMiniZoomOut",
            "ExplorationFSSRadioTuningX_Increase",
            "ExplorationFSSRadioTuningX_Decrease",
            "ExplorationFSSDiscoveryScan",
            "ExplorationFSSQuit",
            "ExplorationFSSTarget",
            "ExplorationFSSShowHelp",
            "ExplorationSAAChangeScannedAreaViewToggle",
            "ExplorationSAAExitThirdPerson",

            // Surface Analysis Scanner
            "SAAThirdPersonYawLeftButton",
            "SAAThirdPersonYawRightButton",
            "SAAThirdPersonPitchUpButton",
            "SAAThirdPersonPitchDownButton",
            "SAAThirdPersonFovOutButton",
            "SAAThirdPersonFovInButton",

            // Power management controls
            "IncreaseEnginesPower",
            "IncreaseWeaponsPower",
            "IncreaseSystemsPower",

            "ResetPowerDistribution",

            // System - UI Controls
            "UI_Up",
            "UI_Down",
            "UI_Left",
            "UI_Right",
            "UI_Select",
            "UI_Back",
            "UI_Toggle",
            "CyclePreviousPanel",
            "CycleNextPanel",

            "HeadLookToggle",

            "FocusLeftPanel",
            "FocusRightPanel",
            "FocusCommsPanel",
            "FocusRadarPanel",
            "QuickCommsPanel",

            "ShowGameStats",

            "GalaxyMapOpen",
            "SystemMapOpen",

            // Humanoid Touch Controls
            "HumanoidForwardButton",
            "HumanoidBackwardButton",
            "HumanoidStrafeLeftButton",
            "HumanoidStrafeRightButton",
            "HumanoidSprintButton",
            "HumanoidCrouchButton",
            "HumanoidJumpButton",
            "HumanoidPrimaryInteractButton",
            "HumanoidSecondaryInteractButton",
            "HumanoidItemWheelButton",
            "HumanoidEmoteWheelButton",
            "HumanoidUtilityWheelButton",

            "HumanoidSwitchToRechargeTool",
            "HumanoidSwitchToCompAnalyser",
            "HumanoidSwitchToProfileAnalyser",

            "HumanoidToggleFlashlightButton",
            "HumanoidToggleNightVisionButton",
            "HumanoidToggleShieldsButton",
            "HumanoidClearAuthorityLevel",

            "HumanoidHealthPack",
            "HumanoidBattery",

            "HumanoidSelectPrimaryWeapon",
            "HumanoidSelectSecondaryWeapon",
            "HumanoidSelectUtilityWeapon",
            "HumanoidSwitchWeapon",
            "HumanoidReload",
            "HumanoidMelee",
            "HumanoidThrowGrenade",

            "HumanoidConflictContext"
        };
    }
}
