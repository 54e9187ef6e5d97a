/*
 * Script-level enumerations for speakers, authority actions, categories, placeholders, timeline
 * progress, speech outcomes and the diagnostic codes raised by parsing, semantic checks and plan
 * building. They hold no logic; members without an explicit value count up by one from the member
 * before them, and several names are aliases sharing an earlier value.
 */
namespace SpaceTrafficControl;

internal enum NPCType
{
    Pilot = 0,
    Police,
    Pirate,
    System,
    Station
}

public enum ScriptActors
{
    Pilot = 0,
    Control,
    Security,
    ShipComputer,
    /// <summary>
    /// Default shares 0 with Pilot, which is also what default(ScriptActors) yields.
    /// </summary>
    Default = Pilot
}

public enum ScriptAuthorityAction
{
    Request = 0,
    StatusReport,
    Readback,
    TrafficInformation,
    RouteClearance,
    FixAssignment,
    HoldInstruction,
    HyperspaceClearance,
    DepartureInstruction,
    ApproachInstruction,
    PortApproachInstruction,
    ServiceTransfer,
    InspectionInstruction,
    EscortInstruction,
    ThreatWarning,
    EmergencyAssistance,
    EmergencyDeclaration,
    DockingInstruction,
    LandingInstruction,
    InternalEstimate
}

public enum ScriptAuthorityDiagnosticCode
{
    UnauthorizedInstruction = 0,
    HandoffMissingPilotReadback,
    HandoffReceivingReply,
    HandoffContinuesAfterPilotReadback,
    /// <summary>
    /// This alias takes the value 3, and the member after it continues from 3, so
    /// HandoffPostReadbackNotTerminal is 4.
    /// </summary>
    HandoffHasPostReadbackContinuation = HandoffContinuesAfterPilotReadback,
    HandoffPostReadbackNotTerminal
}

public enum ScriptCategory
{
    Normal = 0,
    Security,
    Emergency,
    Mission,
    Flavor,
    EasterEgg,
    /// <summary>
    /// Ordinary is 0, Authored is 3 and Conditional is 2, so each alias compares equal to Normal,
    /// Mission or Emergency respectively.
    /// </summary>
    Ordinary = Normal,
    Authored = Mission,
    Conditional = Emergency
}

/// <summary>
/// Shares names with the category codes of ScriptSemanticDiagnosticCode but starts at 0;
/// MissingCategory is 0 here and 21 there.
/// </summary>
public enum ScriptCategoryDiagnosticCode
{
    MissingCategory = 0,
    UnknownCategory,
    MultipleCategories,
    AmbiguousLegacyCategory,
    ConflictingCategory
}

public enum ScriptConditionOperator
{
    Equal = 0,
    LessThan,
    GreaterThan
}

public enum ScriptDestinationKind
{
    Any = 0,
    Space,
    Planetary,
    Unspecified = Any
}

/// <summary>
/// Values follow declaration order from CallSign = 0, so inserting a member renumbers every member
/// after it.
/// </summary>
public enum ScriptLinePlaceholders
{
    CallSign = 0,
    AbbreviatedCallSign,
    TrafficControl,
    SystemSecurity,
    DestinationStation,
    DestinationSystem,
    FullRoute,
    DepartureStation,
    DepartureSystem,
    DistanceToStar,
    SquawkCode,
    GreekSymbol,
    CurrentSystem,
    Greeting,
    PilotGreeting,
    ControlGreeting,
    Welcome,
    Enjoy,
    Frequency,
    Channel,
    Goodbye,
    PilotGoodbye,
    ControlGoodbye,
    SystemArrivalFix,
    MainStarTransitFix,
    DepartureGate,
    TransitMidpoint,
    ArrivalGate,
    PortWaypoint,
    Thanks,
    TravelTo,
    DepartedFrom,
    ArrivedFrom,
    Roger,
    Inspection,
    Accident,
    AccidentCleanup,
    DelayReason,
    HeavyTraffic,
    GrumpyResponses,
    GrumpySecurityResponses,
    FSD,
    Username
}

/// <summary>
/// Many names repeat in ScriptSemanticDiagnosticCode with other numbers: MissingFullCallsign is 18
/// here but 0 there, so a numeric cast between the two enums lands on a different member.
/// </summary>
public enum ScriptParserDiagnosticCode
{
    UnknownDirective = 0,
    UnsupportedRouteMetadataDirective,
    UnknownActor,
    UnknownPlaceholder,
    UnknownMacro,
    MalformedSpeech,
    MalformedPlaceholder,
    MalformedProbability,
    InvalidProbability,
    InvalidCategory,
    MultipleCategories,
    MalformedTypedEvent,
    MalformedRandomBlock,
    UnclosedRandomBlock,
    UnsupportedInteractiveSyntax,
    MissingCategory,
    ConflictingCategory,
    AmbiguousCategory,
    MissingFullCallsign,
    MissingPilotReadback,
    UnauthorizedInstruction,
    MissingRouteRole,
    MissingHoldFix,
    MissingHoldPattern,
    MissingHoldExitCondition,
    MissingServiceTransferTarget,
    MissingServiceTransferChannel,
    IncompleteHandoff,
    EmergencyMissingCallsign,
    EmergencyMissingLocation,
    EmergencyMissingProblem,
    EmergencyMissingRequest,
    EmergencyCallNotRepeated,
    ControllerFreeViolation,
    DuplicateCanonicalBody,
    MissingRouteFamilyContext,
    RouteFamilyCountBelowTarget,
    SecurityBudgetOutOfRange,
    InvalidSecurityBudget,
    InvalidRouteMetadata
}

public enum ScriptPlanContractDiagnosticCode
{
    ScenarioResolutionRejected = 0,
    PlanConstructionRejected,
    BindingRejected
}

/// <summary>
/// Other is 0, so default(ScriptSecurityBucket) is Other; Mid is another name for Medium (2).
/// </summary>
public enum ScriptSecurityBucket
{
    Other = 0,
    Low,
    Medium,
    High,
    Mid = Medium
}

/// <summary>
/// Numbering starts at 0 with MissingFullCallsign; the category codes sit at 21 onward, after
/// InvalidSecurityBudget (20).
/// </summary>
public enum ScriptSemanticDiagnosticCode
{
    MissingFullCallsign = 0,
    MissingPilotReadback,
    UnauthorizedInstruction,
    MissingRouteRole,
    MissingHoldFix,
    MissingHoldPattern,
    MissingHoldExitCondition,
    MissingServiceTransferTarget,
    MissingServiceTransferChannel,
    IncompleteHandoff,
    EmergencyMissingCallsign,
    EmergencyMissingLocation,
    EmergencyMissingProblem,
    EmergencyMissingRequest,
    EmergencyCallNotRepeated,
    ControllerFreeViolation,
    DuplicateCanonicalBody,
    MissingRouteFamilyContext,
    RouteFamilyCountBelowTarget,
    SecurityBudgetOutOfRange,
    InvalidSecurityBudget,
    MissingCategory,
    UnknownCategory,
    MultipleCategories,
    AmbiguousCategory,
    ConflictingCategory
}

public enum ScriptSemanticDiagnosticSeverity
{
    Error = 0,
    IntentionalBaseline
}

public enum ScriptService
{
    None = 0,
    SystemControl,
    ApproachControl,
    PortControl,
    SystemSecurity,
    Pilot,
    ShipComputer
}

/// <summary>
/// SpeechTask, Trivial and ExternalEvent alias SpeechDelivery (1), None (0) and Timer (2).
/// </summary>
public enum ScriptTimelineCompletionMode
{
    None = 0,
    SpeechDelivery,
    Timer,
    SpeechTask = SpeechDelivery,
    Trivial = None,
    ExternalEvent = Timer
}

public enum ScriptTimelineEntryKind
{
    Speech = 0,
    Travel,
    Hold,
    Inspection,
    Delay,
    Structural
}

public enum ScriptTimelineProgressResult
{
    None = 0,
    Pending,
    Advanced,
    Failed,
    Ignored
}

/// <summary>
/// Ready is 0, so a default value reads as Ready, and PendingPlayback names the same value.
/// </summary>
public enum ScriptTimelineRuntimeState
{
    Ready = 0,
    WaitingForMike,
    Speaking,
    TimedEntryActive,
    Completed,
    Failed,
    Cancelled,
    PendingPlayback = Ready
}

public enum ScriptTypedEventKind
{
    Travel = 0,
    Hold,
    Inspection,
    Choice
}

public enum ScriptTypedEventTargetKind
{
    None = 0,
    Destination,
    PortWaypoint,
    ContextualHold,
    Inspection
}

/// <summary>
/// WaitingForMike is 0 and therefore the default outcome; Failed aliases FailedBeforeCompletion (3)
/// and Unavailable aliases RejectedBeforeStart (1).
/// </summary>
public enum SpeechDeliveryOutcome
{
    WaitingForMike = 0,
    RejectedBeforeStart,
    PlayedToCompletion,
    FailedBeforeCompletion,
    Cancelled,
    Partial,
    SkippedByExplicitPolicy,
    Failed = FailedBeforeCompletion,
    Unavailable = RejectedBeforeStart
}

/// <summary>
/// TRAFFIC_CONTROL equals Traffic (0) and ShipNarration equals Ship (3).
/// </summary>
public enum SpeechType
{
    Traffic = 0,
    NPC,
    CMDR,
    Ship,
    Arrival,
    TRAFFIC_CONTROL = Traffic,
    ShipNarration = Ship
}

/// <summary>
/// Internal to the assembly; None (0) is the value of an unassigned field of this type.
/// </summary>
internal enum StationVoiceResolutionSource
{
    None = 0,
    ManualOverride,
    PinnedAssignment,
    DeterministicAssignment,
    HeuristicFallback
}
