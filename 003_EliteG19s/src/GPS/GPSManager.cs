/*
 * Turns position updates from the status feed into navigation updates. It tracks the player's
 * path, speed and heading, the selected waypoint in a linked list, and the waypoints and points of
 * interest stored per system and body in a JSON file. Each verified position goes through
 * StatusManager_OnPositionUpdated into UpdatePosition. UpdatePosition feeds the interpolation
 * engine, extends the path, averages the speed, checks for a checkpoint crossing, lets any running
 * race update, then either advances the waypoint or publishes an UpdateReceived event. Between
 * verified updates, Tick publishes predicted positions from the interpolation engine. Motion state
 * is guarded by updateLock and the path data by pathLock, which is only ever taken inside or apart
 * from updateLock. Races are created here, and their lifecycle is reported through the internal
 * Fire methods, which raise events and drive spoken announcements.
 */
using EDDBInfo.Models.Spansh;

using EliteG19s.Utilities;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using EliteG19s.Music;

namespace EliteG19s.GPS
{
	public class GPSManager
	{
		/// <summary>
		/// Navigation events are raised synchronously on the calling thread. From UpdatePosition
		/// and Tick they are raised while updateLock is held, so handlers run inside that lock.
		/// </summary>
		public event EventHandler<NewWaypointEventArgs>? NewWaypoint;
		public event EventHandler<WaypointReachedEventArgs>? WaypointReached;
		public event EventHandler<UpdateReceivedEventArgs>? UpdateReceived;

		// WARNING: Do NOT subscribe handlers asynchronously (async void / async Task).
		// These events are invoked synchronously under GPSManager.updateLock.
		// If a handler awaits an external network call (e.g. SpaceTrafficManager.AddShipChatter),
		// the lock will be held for the entire duration of the network round-trip, freezing Tick().
		public event EventHandler<RaceGotoStartEventArgs>? RaceGotoStart;
		/// <summary>
		/// The race events below are raised only through the internal Fire methods further down,
		/// not by the position pipeline itself.
		/// </summary>
		public event EventHandler<RaceReadyToStartEventArgs>? RaceReadyToStart;
		public event EventHandler<RaceStartCountdownEventArgs>? RaceStartCountdown;
		public event EventHandler<RaceCountdownProgressEventArgs>? RaceCountdownProgress;
		public event EventHandler<RaceAbortedEventArgs>? RaceAborted;
		public event EventHandler<RaceStartedEventArgs>? RaceStarted;
		public event EventHandler<RaceCheckpointEventArgs>? RaceCheckpoint;
		public event EventHandler<RaceFinishEventArgs>? RaceFinish;
		public event EventHandler<RaceLostEventArgs>? RaceLost;

		/// <summary>
		/// Guards target selection and motion state in UpdatePosition, Tick, the position and
		/// checkpoint handlers and race start evaluation. Monitor locks are reentrant, so the
		/// checkpoint handler can take it again when it is raised from inside UpdatePosition on the
		/// same thread.
		/// </summary>
		private readonly object updateLock = new object();

		/// <summary>
		/// A node inside waypoints, so the next and previous targets are reached through Next and
		/// Previous. Null means no target, and the next selection then starts again at the first
		/// node.
		/// </summary>
		private LinkedListNode<Position>? currentTarget; // Currently selecting waypoint
		private readonly LinkedList<Position> waypoints = new LinkedList<Position>(); // Stored waypoints
		/// <summary>
		/// The last waypoint reported as crossed. A second crossing of the same waypoint is
		/// ignored, which keeps one arrival from advancing the target twice.
		/// </summary>
		private Position lastWaypointReached = Position.UNKNOWN;
		/// <summary>
		/// The baseline for distance and speed: the previous verified position, or the reset
		/// baseline after a motion reset.
		/// </summary>
		private Position prevPos = Position.UNKNOWN;
		private readonly object pathLock = new object();
		/// <summary>
		/// path and pathTimestampsMs always grow, shrink and clear together, so index i of one
		/// matches index i of the other.
		/// </summary>
		private readonly List<Position> path = new List<Position>(); // Forward movement path 
		private readonly List<long> pathTimestampsMs = new List<long>(); // Timestamps (ms) parallel to path
		/// <summary>
		/// A snapshot handed out by GetPath. It is set back to null whenever path changes, so the
		/// next call builds a fresh copy.
		/// </summary>
		private List<Position>? cachedPath = null;

		// Organic scan sites recorded during exploration
		private readonly List<Position> organicScanPositions = new List<Position>();

		// Prevents resource exhaustion during long sessions by bulk-pruning old points
		internal const int MaxPathPoints = 20000;
		/// <summary>
		/// Pruning removes a whole batch at once, so the list is not shifted on every new point
		/// once the cap is reached.
		/// </summary>
		internal const int PathPruneBatchSize = 1000;

		// Prevents unbounded growth of organic scan positions during long exploration sessions (#582)
		private const int MaxOrganicScans = 100;

		// Default body radius ~1000 km when body metadata is unavailable
		private const double DefaultBodyRadiusKm = 1000.0;

		/// <summary>
		/// Trim the GPS path when it exceeds MaxPathPoints.
		/// Returns the number of oldest points to remove, or 0 if no pruning is needed.
		/// </summary>
		internal static int CalculatePathPruneCount( int pathCount )
		{
			// Example: at 20001 points this returns 1000, leaving 19001. Another 999 points can
			// then be added before the next prune.
			if ( pathCount <= MaxPathPoints )
			{
				return 0;
			}

			return Math.Min( PathPruneBatchSize, pathCount );
		}

		/// <summary>
		/// The same cached list instance is returned to every caller until the path changes. A
		/// caller that keeps it holds a frozen snapshot, not a live view.
		/// </summary>
		public IReadOnlyList<Position> GetPath()
		{
			lock ( pathLock )
			{
				if ( cachedPath == null )
				{
					cachedPath = new List<Position>( path );
				}
				return cachedPath;
			}
		}

		/// <summary>
		/// Both lists are copied under one lock, so the positions and timestamps always have
		/// matching lengths.
		/// </summary>
		public (List<Position> positions, List<long> timestampsMs) GetPathWithTimestamps()
		{
			lock ( pathLock )
			{
				return (
					new List<Position>( path ),
					new List<long>( pathTimestampsMs )
				);
			}
		}

		public List<Position> GetOrganicScanPositions()
		{
			lock ( pathLock )
			{
				return new List<Position>( organicScanPositions );
			}
		}

		/// <summary>
		/// These read the linked list without taking updateLock. Each returns Position.UNKNOWN when
		/// there is no target, no following node, or no waypoints.
		/// </summary>
		public Position Waypoint => this.currentTarget?.Value ?? Position.UNKNOWN;
		public Position NextWaypoint => this.currentTarget?.Next?.Value ?? Position.UNKNOWN;
		public Position FirstWaypoint => this.waypoints.Any() ? this.waypoints.First() : Position.UNKNOWN;
		/// <summary>
		/// Metres covered by one degree on the cached body. It is recomputed whenever the body
		/// changes, and a value of 0 forces a recomputation on the next position update.
		/// </summary>
		public double MetersPerDegree { get; private set; }

		public Race? Race { get; protected set; }
		/// <summary>
		/// The mean of the ten-slot speed ring. It is used for ETA, and as the reported speed when
		/// an update has no usable time delta.
		/// </summary>
		public double AverageSpeed { get; set; }
		/// <summary>
		/// Set to false when the feed reports an unknown position, and set back to true by a motion
		/// reset or by an in-range update. Tick does nothing while it is false.
		/// </summary>
		public bool IsReceiving { get; private set; }

		public GPSInterpolationSettings InterpolationSettings => this.interpolationSettings;

		public Position CurrentPosition { get; private set; } = Position.UNKNOWN;
		private readonly IScreenManager screenManager;

		/// <summary>
		/// The last position accepted from the feed, as opposed to the interpolated prediction.
		/// Until one arrives, Tick does nothing and no turn rate is computed.
		/// </summary>
		private Position verifiedPosition = Position.UNKNOWN;
		/// <summary>
		/// A ring buffer of recent raw speeds, indexed by currentSpeedMeasurementIndex. Unfilled
		/// slots stay at 0 and count toward the average.
		/// </summary>
		private readonly double[] lastSpeedMeasurements = new double[10];

		// Used for interpolation
		private readonly InterpolationEngine interpolationEngine;
		/// <summary>
		/// Below this distance the ETA is reported as zero rather than dividing a near-zero
		/// distance.
		/// </summary>
		private const double DistanceEpsilonMeters = 0.0001;
		private const double MinInterpolatedSpeedMs = 0.1;
		private readonly double TURN_RATE_THRESHOLD = GPSUtil.DegreeToRadians( 0.6 );
		/// <summary>
		/// When two verified updates are further apart than this, the motion model restarts from
		/// the new position instead of extrapolating across the gap.
		/// </summary>
		private const double MaxInterpolationGapSeconds = 1.5;
		private const double SpeedEpsilonMs = 0.0001;
		/// <summary>
		/// The checkpoint radius used for a race when the target is unknown or has no positive
		/// radius of its own.
		/// </summary>
		private const double DefaultWaypointRadiusMeters = 20.0;
		private readonly CheckpointValidator checkpointValidator;

		private readonly GPSInterpolationSettings interpolationSettings;
		private RaceSpeechAnnouncer? raceSpeechAnnouncer;

		private double verifiedHeading = 0;
		private double velocity = 0;
		private double turnRate = 0;
		private DateTime lastVerifiedTime = DateTime.MinValue;

		private double heading = 0;
		private double bearing = 0;
		private DateTime lastPositionTimeStamp;
		private bool isCheckpointCrossedThisUpdate = false;

		private Body? cachedBody;
		private long _cachedRegionsSystemAddress;
		private int _cachedRegionsBodyId;
		private List<(double tangentX, double tangentZ, double normalX, double normalZ)>? _cachedRegions;
		private int currentSpeedMeasurementIndex = 0;
		private DateTime lastGuidanceMoment;

		private bool lastIsInSrv;
		private bool lastIsOnFoot;
		private bool lastIsInFighter;

		/// <summary>
		/// For subclasses only. It runs none of the setup below, so no feed subscription, engine or
		/// validator is created.
		/// </summary>
		protected GPSManager() { }

		public GPSManager( ScreenManager screenManager ) : this( ( IScreenManager )screenManager, null ) { }
		public GPSManager( ScreenManager screenManager, GPSInterpolationSettings? settings ) : this( ( IScreenManager )screenManager, settings ) { }
		protected GPSManager( IScreenManager screenManager ) : this( screenManager, null ) { }

		/// <summary>
		/// Both public constructors end up here. The settings are validated before the engine and
		/// the checkpoint validator are built from them. The feed subscription comes last, once
		/// every dependency it uses exists.
		/// </summary>
		private GPSManager( IScreenManager screenManager, GPSInterpolationSettings? settings )
		{
			this.screenManager = screenManager ?? throw new ArgumentNullException( nameof( screenManager ) );
			this.waypointsFilePath = Path.Combine( screenManager.Options.DataFolder, "waypoints.json" );

			this.interpolationSettings = settings ?? new GPSInterpolationSettings();
			this.interpolationSettings.Validate();
			this.interpolationEngine = new InterpolationEngine( interpolationSettings.VelocitySmoothTimeConstantSeconds, interpolationSettings.HeadingSmoothTimeConstantSeconds, interpolationSettings.TurnRateSmoothTimeConstantSeconds );
			this.checkpointValidator = new CheckpointValidator( interpolationSettings.CheckpointRadiusBufferFactor );
			this.checkpointValidator.CheckpointCrossing += this.CheckpointValidator_CheckpointCrossing;

			this.screenManager.StatusManager.OnPositionUpdated += this.StatusManager_OnPositionUpdated;
			this.InitializeRaceSpeechAnnouncer();
		}

		/// <summary>
		/// Creates the announcer once, and only when a traffic manager exists. The voice option is
		/// passed as a lambda, so a change to the option takes effect without rebuilding the
		/// announcer.
		/// </summary>
		private void InitializeRaceSpeechAnnouncer()
		{
			if ( this.screenManager?.SpaceTrafficManager == null )
			{
				return;
			}

			if ( this.raceSpeechAnnouncer != null )
			{
				return;
			}

			this.raceSpeechAnnouncer = new RaceSpeechAnnouncer(
				this.screenManager.SpaceTrafficManager,
				() => this.screenManager.Options?.GPSOptions?.UseVoiceGuidance ?? false,
				this.ExitAppCancellationToken
			);
		}

		/// <summary>
		/// Without a concrete ScreenManager this falls back to a token that never cancels.
		/// </summary>
		private CancellationToken ExitAppCancellationToken => this.ConcreteScreenManager?.ExitAppCancellationToken ?? CancellationToken.None;

		internal ScreenManager? ConcreteScreenManager => this.screenManager as ScreenManager;

		private readonly string waypointsFilePath;
		public WaypointsFile? WaypointsFile { get; private set; }

		public UpdateReceivedEventArgs? LastUpdate { get; private set; }
		public UpdateReceivedEventArgs? LastInterpolated { get; private set; }

		/// <summary>
		/// Called periodically. It publishes a predicted position while the vehicle is moving, and
		/// clears LastInterpolated whenever prediction is suppressed, so consumers fall back to
		/// LastUpdate.
		/// </summary>
		public void Tick() // Interpolation heartbeat
		{
			lock ( updateLock )
			{
				if ( !this.IsReceiving || this.verifiedPosition.IsUnknown )
				{
					return;
				}

				// With the SRV handbrake on, velocity is forced to zero, so later ticks also stop
				// at the minimum speed check until a verified update sets it again.
				if ( screenManager?.StatusManager?.IsSrvHandbrake == true )
				{
					this.velocity = 0;
					this.LastInterpolated = null;
					return;
				}

				if ( this.velocity < MinInterpolatedSpeedMs )
				{
					this.LastInterpolated = null;
					return;
				}

				// Do not interpolate in SRV/on-foot once the vehicle's position has stopped updating
				// (idle SRV / deboarded on foot), regardless of whether the suit is moving (#603).
				if ( this.interpolationEngine.ShouldAssumeStopped( this.lastIsInSrv || this.lastIsOnFoot ) )
				{
					this.velocity = 0;
					this.LastInterpolated = null;
					return;
				}

				// Asks the engine for its current prediction. An unknown result leaves the
				// previous LastInterpolated in place.
				var predictedPosition = this.interpolationEngine.InterpolatePosition( 0 );
				if ( predictedPosition.IsUnknown )
				{
					return;
				}

				var predictedHeading = this.interpolationEngine.CurrentState.PredictedHeadingRad;
				var target = this.currentTarget?.Value ?? Position.UNKNOWN;
				// -1 marks "no target" to consumers. When there is no target, the bearing falls
				// back to the predicted heading, so guidance reads as straight ahead.
				var distToTarget = -1.0;
				TimeSpan eta = TimeSpan.MaxValue;
				var bearingToTarget = predictedHeading;

				if ( !target.IsUnknown )
				{
					distToTarget = GPSUtil.CalculateDistance( this.cachedBody, predictedPosition, target );
					if ( distToTarget < DistanceEpsilonMeters )
					{
						eta = TimeSpan.Zero;
					}
					else if ( this.velocity < SpeedEpsilonMs )
					{
						eta = TimeSpan.MaxValue;
					}
					else
					{
						// Example: 300 m left at 15 m/s gives an ETA of 20 s. Tick uses the
						// smoothed engine velocity here, while UpdatePosition uses AverageSpeed.
						eta = TimeSpan.FromSeconds( distToTarget / this.velocity );
					}
					bearingToTarget = GPSUtil.CalculateBearingInRadians( predictedPosition, target );
				}

				var interpArgs = new UpdateReceivedEventArgs
				{
					CurrentPosition = predictedPosition,
					DistanceTraveled = 0,
					DistanceToNextWaypoint = distToTarget,
					Heading = predictedHeading,
					BearingToNextWaypoint = bearingToTarget,
					Speed = this.velocity,
					ETA = eta,
					Race = Race
				};

				this.LastInterpolated = interpArgs;
				this.UpdateReceived?.Invoke( this, interpArgs );
			}
		}

		/// <summary>
		/// Measures the distance from (0,0) to a point one degree away on the cached body. Without
		/// a body, the result depends on GPSUtil's handling of null.
		/// </summary>
		private void RecalculateRadius()
		{
			var sizeOfDegreeLongitude = GPSUtil.CalculateDistance( this.cachedBody, 0, 0, 0.0001, 0 );
			this.MetersPerDegree = GPSUtil.CalculateDistance( this.cachedBody, 0, 0, 1, 0 );
		}

		/// <summary>
		/// Clears every derived motion value and makes the given position and time the new
		/// baseline. The next update therefore measures speed from here instead of across a vehicle
		/// change or a long gap.
		/// </summary>
		private void ResetMotionState( Position baselinePos, DateTime baselineTime )
		{
			this.interpolationEngine.Reset();
			this.checkpointValidator.Reset();
			this.velocity = 0;
			this.AverageSpeed = 0;
			this.turnRate = 0;
			Array.Clear( this.lastSpeedMeasurements, 0, this.lastSpeedMeasurements.Length );
			this.currentSpeedMeasurementIndex = 0;
			this.prevPos = baselinePos;
			this.lastPositionTimeStamp = baselineTime;
			this.IsReceiving = true;
		}

		/// <summary>
		/// The single entry point for the status feed. Everything runs under updateLock, and
		/// UpdatePosition re-enters the same lock.
		/// </summary>
		private void StatusManager_OnPositionUpdated( object? sender, PositionUpdatedEventArgs e )
		{
			lock ( this.updateLock )
			{
				// A lost fix stops Tick and discards the path, because the next fix may be
				// somewhere unrelated.
				if ( e.CurrentPosition.IsUnknown )
				{
					this.IsReceiving = false;
					lock ( this.pathLock )
					{
						this.path.Clear();
						this.pathTimestampsMs.Clear();
						this.cachedPath = null;
					}
					return;
				}
				var newBodyName = e.Body?.Name;

				var isInSrv = screenManager?.StatusManager?.IsInSrv == true;
				var isOnFoot = screenManager?.StatusManager?.IsOnFoot == true;
				var isInFighter = screenManager?.StatusManager?.IsInFighter == true;

				// Switching between ship, SRV, fighter and on foot changes the moving object. The
				// old velocity and heading are dropped, and any running race is stopped.
				var stateChanged = isInSrv != this.lastIsInSrv || isOnFoot != this.lastIsOnFoot || isInFighter != this.lastIsInFighter;

				if ( stateChanged )
				{
					this.ResetMotionState( e.CurrentPosition, e.Timestamp );

					if ( this.Race != null && this.Race.IsRacing )
					{
						this.StopRace();
					}
				}

				this.lastIsInSrv = isInSrv;
				this.lastIsOnFoot = isOnFoot;
				this.lastIsInFighter = isInFighter;

				var isLanded = screenManager?.StatusManager?.IsLanded == true;
				var isInMainShip = screenManager?.StatusManager?.IsInMainShip == true;

				// Reset motion state when the player deboards the SRV back onto the mothership landing pad (#644).
				// Without this, the SRV's synthetic heading (set to the launch guidance bearing) lingers through
				// the loading-screen transition and IsSrvHandbrake can remain false at the mothership, leaving
				// the interpolation engine projecting forward and the SRV yeeting across the map.
				if ( isLanded && isInMainShip )
				{
					this.ResetMotionState( e.CurrentPosition, e.Timestamp );
				}

				// Needed to update RaceGenerator calculations when the body is changed
				var systemBodyChanged = this.cachedBody?.Name != newBodyName || this.MetersPerDegree == 0;
				if ( systemBodyChanged )
				{
					this.cachedBody = e.Body;
					this.RecalculateRadius();

					lock ( this.pathLock )
					{
						this.path.Clear();
						this.pathTimestampsMs.Clear();
						this.cachedPath = null;
						this.organicScanPositions.Clear();
					}
				}

				// Landing and take-off start a new path, so a track is never drawn across the
				// flight between them.
				if ( e.IsJustLanded || e.IsJustTakenOff )
				{
					lock ( this.pathLock )
					{
						this.path.Clear();
						this.pathTimestampsMs.Clear();
						this.cachedPath = null;
						this.organicScanPositions.Clear();
					}
				}
				this.UpdatePosition( e.CurrentPosition, e.Timestamp );
			}
		}

		/// <summary>
		/// With no earlier update, this reprocesses the current position with the last timestamp.
		/// Because that time is not later than lastPositionTimeStamp, it counts as a no-delta
		/// update: no speed sample, no checkpoint check, no race update.
		/// </summary>
		public void ResendLastUpdate()
		{
			var lastPos = this.LastUpdate;
			if ( lastPos is null )
			{
				this.UpdatePosition( this.CurrentPosition, this.lastPositionTimeStamp );
				return;
			}

			this.UpdateReceived?.Invoke( this, lastPos );
		}


		/// <summary>
		/// Resolves and caches the body before taking updateLock, and only when the name differs
		/// from the cached body. A null name keeps the current body.
		/// </summary>
		public void UpdatePosition( Position pos, string? bodyName, DateTime timestamp )
		{
			if ( bodyName is not null )
			{
				if ( this.cachedBody == null || this.cachedBody.Name != bodyName )
				{
					this.cachedBody = this.FindBodyInCurrentSystem( bodyName );
					this.RecalculateRadius();
				}
			}

			this.UpdatePosition( pos, timestamp );
		}

		protected void UpdatePosition( Position pos, DateTime timestamp )
		{
			lock ( updateLock )
			{
				isCheckpointCrossedThisUpdate = false;
				// Maps any heading into [0,360). Example: -30 becomes (-30 + 360) % 360 = 330.
				double normalizedHeading = ( pos.HeadingDegrees % 360.0 + 360.0 ) % 360.0;
				double headingRad = GPSUtil.DegreeToRadians( normalizedHeading );
				// In metres. Uses 1000 km when the body or its radius is unknown.
				double radius = ( cachedBody?.Radius ?? DefaultBodyRadiusKm ) * 1000.0;
				// Out-of-order or repeated timestamps give hasValidDelta false. Such updates still
				// move the position, but skip speed sampling, checkpoint checks and race updates.
				double timeDiffNew = ( timestamp - lastPositionTimeStamp ).TotalSeconds;
				bool hasValidDelta = timestamp > lastPositionTimeStamp;

				double rawSpeed = 0;
				double rawTurnRate = 0;
				double distFromLastVerified = 0;

				if ( hasValidDelta && timeDiffNew > 0 )
				{
					// Raw speed is the distance from the previous baseline divided by the elapsed
					// time. Example: 12 m in 0.5 s gives 24 m/s.
					distFromLastVerified = GPSUtil.CalculateDistance( radius, prevPos, pos );
					rawSpeed = distFromLastVerified / timeDiffNew;

					if ( !verifiedPosition.IsUnknown )
					{
						// Wraps the heading change into (-π, π] so crossing north is not read as a
						// near full turn. Example: from 350° to 10° gives -340°, wrapped to +20°,
						// which over 0.5 s is a rate of 40°/s.
						var dHeading = headingRad - verifiedHeading;
						while ( dHeading > Math.PI ) dHeading -= 2 * Math.PI;
						while ( dHeading < -Math.PI ) dHeading += 2 * Math.PI;
						rawTurnRate = dHeading / timeDiffNew;
					}

					// After a gap, the raw values are zeroed and the baseline becomes this
					// position. Since ResetMotionState sets prevPos to pos, the engine is given
					// pos as both the current and the previous point.
					if ( timeDiffNew > MaxInterpolationGapSeconds )
					{
						interpolationEngine.Reset();
						rawSpeed = 0;
						rawTurnRate = 0;
						this.ResetMotionState( pos, timestamp );
					}
				}

				// The engine turns the raw values into the smoothed state that is read back just
				// below and used by Tick.
				interpolationEngine.UpdateVerifiedPosition(
					pos,
					rawSpeed,
					headingRad,
					rawTurnRate,
					timestamp,
					radius,
					prevPos.IsUnknown ? pos : prevPos,
					lastPositionTimeStamp
				);

				var state = interpolationEngine.CurrentState;
				this.velocity = state.VerifiedVelocityMs;
				this.turnRate = state.VerifiedTurnRateRadPerSec;
				this.verifiedPosition = pos;
				this.verifiedHeading = headingRad;
				this.lastVerifiedTime = timestamp;
				this.CurrentPosition = pos;
				this.LastInterpolated = null; // Clear interpolation on verified update logically

				lock ( pathLock )
				{
					// Consecutive identical positions are not stored. Both lists prune the same
					// count from the front, which keeps them parallel.
					if ( path.Count == 0 || !pos.Equals( path[ ^1 ] ) )
					{
						path.Add( pos );
						pathTimestampsMs.Add( timestamp.Ticks / TimeSpan.TicksPerMillisecond );
						cachedPath = null;
						if ( path.Count > MaxPathPoints )
						{
							int removeCount = CalculatePathPruneCount( path.Count );
							path.RemoveRange( 0, removeCount );
							pathTimestampsMs.RemoveRange( 0, removeCount );
						}
					}
				}

				var target = this.currentTarget?.Value ?? Position.UNKNOWN;

				double newSpeed;
				// Only gaps of at most 1.5 s feed the speed ring. Longer or invalid gaps report
				// AverageSpeed and a travelled distance of zero.
				if ( hasValidDelta && timeDiffNew > 0 && timeDiffNew <= MaxInterpolationGapSeconds )
				{
					this.IsReceiving = true;
					distFromLastVerified = GPSUtil.CalculateDistance( radius, prevPos, pos );
					newSpeed = rawSpeed;

					if ( timeDiffNew > lastSpeedMeasurements.Length )
					{
						for ( int i = 0; i < lastSpeedMeasurements.Length; i++ )
							lastSpeedMeasurements[ i ] = newSpeed;
					}
					else
					{
						lastSpeedMeasurements[ currentSpeedMeasurementIndex ] = newSpeed;
					}
					// Example: right after a reset, one sample of 20 m/s with nine zero slots
					// gives an AverageSpeed of 2 m/s. It takes ten samples to fully replace the
					// zeros.
					currentSpeedMeasurementIndex = ( currentSpeedMeasurementIndex + 1 ) % lastSpeedMeasurements.Length;

					this.AverageSpeed = lastSpeedMeasurements.Average();
				}
				else
				{
					newSpeed = this.AverageSpeed;
					distFromLastVerified = 0.0;
				}
				this.heading = headingRad;

				double distToTarget;
				TimeSpan eta;
				// With no target, distance is -1, ETA is max and bearing equals heading. This is
				// the same convention used by Tick and SelectNextWaypoint.
				if ( target.IsUnknown )
				{
					distToTarget = -1;
					eta = TimeSpan.MaxValue;
					this.bearing = this.heading; // Assume heading
				}
				else
				{
					distToTarget = GPSUtil.CalculateDistance( this.cachedBody, pos, target );
					if ( distToTarget < DistanceEpsilonMeters )
					{
						eta = TimeSpan.Zero;
					}
					else if ( this.AverageSpeed < SpeedEpsilonMs )
					{
						eta = TimeSpan.MaxValue;
					}
					else
					{
						eta = TimeSpan.FromSeconds( distToTarget / this.AverageSpeed );
					}
					this.bearing = GPSUtil.CalculateBearingInRadians( pos, target );
				}

				var movement = new UpdateReceivedEventArgs
				{
					CurrentPosition = this.CurrentPosition,
					DistanceTraveled = distFromLastVerified,
					DistanceToNextWaypoint = distToTarget,
					Heading = heading,
					BearingToNextWaypoint = this.bearing,
					Speed = newSpeed,
					ETA = eta,
					Race = this.Race
				};

				// We do not want to update isCheckpointCrossedThisUpdate
				// when waypoint is unknown, null, or nothing new was to
				// process.
				if ( !target.IsUnknown && hasValidDelta )
				{
					// When the validator raises CheckpointCrossing during this call, the handler
					// below sets isCheckpointCrossedThisUpdate. That flag was reset at the top of
					// this method and is read right after.
					this.checkpointValidator.ValidatePosition( pos, target, radius );
				}

				bool raceCheckpointCrossed = false;
				if ( this.Race != null && hasValidDelta )
				{
					// A running race decides for itself whether this update counts as a
					// checkpoint, and is given the crossing flag as input. Without a race, the
					// validator's result is used directly.
					raceCheckpointCrossed = this.Race.UpdateRaceStatus(
						isCheckpointCrossedThisUpdate,
						movement,
						target.IsUnknown ? DefaultWaypointRadiusMeters : target.RadiusMeters
					);
				}
				else
				{
					raceCheckpointCrossed = isCheckpointCrossedThisUpdate;
				}

				// The baseline only moves after all deltas and checks for this update are done.
				// The next update then measures against this position.
				this.lastPositionTimeStamp = timestamp;
				this.prevPos = pos;

				bool useVoiceGuidance = this.screenManager.Options.GPSOptions.UseVoiceGuidance;
				// On a crossing, the target advances and SelectNextWaypoint publishes its own
				// update. The movement built above is therefore neither stored nor raised.
				if ( raceCheckpointCrossed )
				{
					if ( useVoiceGuidance )
					{
						string announcement;
						if ( this.Race != null )
						{
							if ( this.Race.State == RaceState.GoToStart )
							{
								announcement = Properties.Resources.GPS_StartingLineReached;
							}
							else if ( this.Race.State == RaceState.Racing )
							{
								announcement = Properties.Resources.GPS_CheckpointReached;
							}
							else
							{
								announcement = Properties.Resources.GPS_DestinationReached;
							}
						}
						else
						{
							announcement = Properties.Resources.GPS_DestinationReached;
						}
						Speak( announcement );
					}

					// In a race, extra time is added per reached checkpoint. AddExtraSeconds is
					// called after the target advances.
					this.SelectNextWaypoint( true );
					this.Race?.AddExtraSeconds();
				}
				else
				{
					if ( useVoiceGuidance )
					{
						if ( movement.DistanceToNextWaypoint >= 0 )
						{
							this.Speak( movement );
						}
					}

					// Regular updates are saved so ResendLastUpdate can replay them.
					this.LastUpdate = movement;
					this.UpdateReceived?.Invoke( this, movement );
				}
			}
		}

		/// <summary>
		/// The crossing is accepted only for the current target, and only once. A match sets the
		/// flag that UpdatePosition reads.
		/// </summary>
		private void CheckpointValidator_CheckpointCrossing( object? sender, CheckpointCrossingEventArgs e )
		{
			lock ( updateLock )
			{
				var currentTarget = this.currentTarget?.Value ?? Position.UNKNOWN;
				if ( currentTarget.IsUnknown || !e.Waypoint.Equals( currentTarget ) )
				{
					Trace.TraceWarning( $"Checkpoint crossed ({e.Waypoint.Name}) does not match current target ({currentTarget.Name}). Ignoring." );
					return;
				}

				if ( this.lastWaypointReached.Equals( e.Waypoint ) )
				{
					return;
				}

				this.isCheckpointCrossedThisUpdate = true;
				this.lastWaypointReached = e.Waypoint;

				// In racing mode, RaceGenerator fires checkpoint events (not WaypointReached)
				if ( this.Race == null )
				{
					// isLast here is true when another waypoint follows, so IsLast ends up true
					// only for the final node in the list.
					var isLast = this.currentTarget is not null && this.currentTarget.Next is not null;
					this.WaypointReached?.Invoke( this, new WaypointReachedEventArgs
					{
						Waypoint = e.Waypoint,
						IsLast = !isLast
					} );
				}
			}
		}

		/// <summary>
		/// Queued without awaiting, so updateLock is not held for the speech round-trip. Speech is
		/// cancelled when the app exits.
		/// </summary>
		private void Speak( string text )
		{
			this.screenManager.SpaceTrafficManager.AddShipChatter( new LiteralSpeechMessage( text ), this.ExitAppCancellationToken ).FireAndForget();
		}

		/// <summary>
		/// Guidance is throttled to one phrase per GuidanceInterval seconds. SelectNextWaypoint
		/// resets the timer, so a new target gets a full interval before its first phrase.
		/// </summary>
		private void Speak( UpdateReceivedEventArgs movement )
		{
			var now = DateTime.UtcNow;
			if ( (now - this.lastGuidanceMoment).TotalSeconds > this.screenManager.Options.GPSOptions.GuidanceInterval )
			{
				this.lastGuidanceMoment = now;
				var heading = movement.Heading;
				var waypointHeading = movement.BearingToNextWaypoint;

				// The raw difference is in (-2π, 2π), so values beyond ±π point the other way
				// round. Example: heading 350° (6.11 rad) and bearing 10° (0.17 rad) give -5.93
				// rad, which is below -π, so the phrase is turn right.
				var turn = waypointHeading - heading;

				string? text;
				// A difference under 0.1 rad (about 5.7°) says no turn. Only the distance is then
				// spoken, and the text starts with a space.
				if ( turn < 0.1 && turn > -0.1 )
				{
					text = null; // Don't bother making this noise. Cockpit pilot should be confident enough navigating to within 0.1 radians.
				}
				else if ( turn < 0 )
				{
					text = turn > -Math.PI ? Properties.Resources.GPS_TurnLeft : Properties.Resources.GPS_TurnRight;
				}
				else
				{
					text = turn < Math.PI ? Properties.Resources.GPS_TurnRight : Properties.Resources.GPS_TurnLeft;
				}

				if ( text == null )
				{
					text = string.Empty;
				}
				else
				{
					// The bearing is truncated to whole degrees and padded to three digits (45
					// becomes "045") before phonetic translation. It fills the placeholder in the
					// turn phrase.
					var bearingDegrees = ( int )GPSUtil.RadiansToDegrees( movement.BearingToNextWaypoint );
					var degrees = NATOPhoneticAlphabet.TranslateWord( bearingDegrees.ToString( "D3" ), this.screenManager.SpaceTrafficManager.Language );
					text = string.Format( System.Globalization.CultureInfo.InvariantCulture, text, degrees );
				}

				// Append distance
				var distance = GPSUtil.CreateDistanceSpeechText( movement.DistanceToNextWaypoint );
				string prefix;
				if ( this.Race != null )
				{
					if ( this.Race.State == RaceState.GoToStart )
						prefix = Properties.Resources.GPS_StartingLineDistance; // "distance to start line"
					else if ( this.Race.State == RaceState.Racing )
						prefix = Properties.Resources.GPS_CheckpointDistance; // "distance to next checkpoint"
					else
						prefix = Properties.Resources.GPS_Distance; // "distance to target"
				}
				else
				{
					prefix = Properties.Resources.GPS_Distance;
				}
				// The distance prefix follows the race state, so the same distance is announced as
				// the distance to the start line, the next checkpoint or the target.
				text += " " + string.Format( System.Globalization.CultureInfo.InvariantCulture, prefix, distance );

				this.Speak( text );
			}
		}

		internal void StopAudio()
		{
			this.ConcreteScreenManager?.AudioProvider?.StopPlayback();
		}

		internal void PauseAudio()
		{
			this.ConcreteScreenManager?.AudioProvider?.TogglePause();
		}

		/// <summary>
		/// Reports 1.0 when no audio provider is available.
		/// </summary>
		public virtual float MusicVolume => this.ConcreteScreenManager?.AudioProvider?.Volume ?? 1.0f;

		/// <summary>
		/// Matches on the exact track name. Returns null when no configured racing track has that
		/// name.
		/// </summary>
		public virtual Options.NamedUrl? FindMusic( string musicTrack )
		{
			return screenManager.Options.RacingMusic.Find( m => m.Name == musicTrack );
		}


		/// <summary>
		/// Chooses the player method from the URL: a path ending in .mp3 plays as a file, the two
		/// video host suffixes are streamed as video audio, and anything else is streamed as an MP3
		/// stream. Nothing happens without a URL or a music player.
		/// </summary>
		public void PlayMusic( string musicTrack, Func<bool> repeatFunc )
		{
			var namedUrl = this.FindMusic( musicTrack );

			if ( namedUrl?.Url != null )
			{
				var player = this.ConcreteScreenManager?.MusicPlayer;
				if ( player is null )
				{
					return;
				}

				var url = namedUrl.Url;
				var path = url.LocalPath;
				if ( path.EndsWith( ".mp3", StringComparison.OrdinalIgnoreCase ) )
				{
					player.PlayMp3Url( url, repeatFunc ).FireAndForget();
				}
				else if ( url.Host.EndsWith( "youtube.com", StringComparison.OrdinalIgnoreCase ) ||
						  url.Host.EndsWith( "youtu.be", StringComparison.OrdinalIgnoreCase ) )
				{
					player.StreamMusic( url, repeatFunc ).FireAndForget();
				}
				else
				{
					player.StreamMp3( url, null, namedUrl.Name, repeatFunc ).FireAndForget();
				}
			}
		}

		internal void FireRaceAborted()
		{
			this.RaceAborted?.Invoke( this, new RaceAbortedEventArgs() );
		}

		// --- Race lifecycle event fire methods ---

		internal void FireRaceGotoStart()
		{
			// Reports Timed when there is no race.
			this.RaceGotoStart?.Invoke( this, new RaceGotoStartEventArgs { Mode = this.Race?.Mode ?? RaceMode.Timed } );
		}

		internal void FireRaceReadyToStart()
		{
			this.RaceReadyToStart?.Invoke( this, new RaceReadyToStartEventArgs() );
			if ( this.screenManager.Options.GPSOptions.UseVoiceGuidance )
			{
				this.Speak( Properties.Resources.GPS_ReadyToStartRace );
			}
		}

		internal void FireRaceStartCountdown()
		{
			this.RaceStartCountdown?.Invoke( this, new RaceStartCountdownEventArgs() );
		}

		internal void FireRaceCountdownProgress( int secondsLeft )
		{
			this.RaceCountdownProgress?.Invoke( this, new RaceCountdownProgressEventArgs { SecondsLeft = secondsLeft } );
		}

		internal void FireRaceStarted()
		{
			this.RaceStarted?.Invoke( this, new RaceStartedEventArgs() );
		}

		/// <summary>
		/// The index comes from the last history entry, and missing race data falls back to zeros
		/// and a multiplier of 1.0. Subscribers are notified before the speech announcer.
		/// </summary>
		internal void FireRaceCheckpoint()
		{
			var race = this.Race;
			var checkpointsCompleted = race?.CheckpointHistory?.Count ?? 0;
			var totalCheckpoints = Math.Max( 0, race?.CheckpointCount ?? 0 );
			var lastCheckpointIndex = 0;
			if ( race != null && ( race.CheckpointHistory?.Count ?? 0 ) > 0 )
			{
				var history = race.CheckpointHistory!;
				lastCheckpointIndex = history[ history.Count - 1 ].CheckpointIndex;
			}

			var eventArgs = new RaceCheckpointEventArgs
			{
				PointsEarned = race?.LastCheckpointScore ?? 0,
				TotalScore = race?.TotalScore ?? 0,
				AverageAltitude = race?.CurrentSegmentAverageAltitude ?? 0,
				AltitudeMultiplier = race?.LastAltitudeMultiplier ?? 1.0,
				CheckpointIndex = lastCheckpointIndex,
				CheckpointsCompleted = checkpointsCompleted,
				CheckpointsRemaining = Math.Max( 0, race?.CheckpointsRemaining ?? 0 ),
				TotalCheckpoints = totalCheckpoints,
				Mode = race?.Mode ?? RaceMode.Timed,
				TimeRemaining = race?.Mode == RaceMode.Outrun ? race.TimeRemaining : null
			};

			this.RaceCheckpoint?.Invoke( this, eventArgs );
			this.raceSpeechAnnouncer?.HandleCheckpoint( eventArgs );
		}

		internal void FireRaceFinish()
		{
			var race = this.Race;
			var totalCheckpoints = race?.CheckpointHistory?.Count ?? 0;

			// The completed count is the number of history entries, and WasSuccessful is always
			// set to true here.
			var eventArgs = new RaceFinishEventArgs
			{
				FinalScore = race?.TotalScore ?? 0,
				TotalTime = race?.Time ?? TimeSpan.Zero,
				CheckpointsCompleted = totalCheckpoints,
				CheckpointsRemaining = Math.Max( 0, race?.CheckpointsRemaining ?? 0 ),
				TotalCheckpoints = Math.Max( 0, race?.CheckpointCount ?? 0 ),
				Mode = race?.Mode ?? RaceMode.Timed,
				TimeRemaining = race?.Mode == RaceMode.Outrun ? race.TimeRemaining : null,
				WasSuccessful = true
			};

			this.RaceFinish?.Invoke( this, eventArgs );
			this.raceSpeechAnnouncer?.HandleFinish( eventArgs );
		}

		internal void FireRaceLost()
		{
			var race = this.Race;
			this.RaceLost?.Invoke( this, new RaceLostEventArgs
			{
				FinalScore = race?.TotalScore ?? 0,
				CheckpointsCompleted = race?.CheckpointHistory?.Count ?? 0,
				CheckpointsRemaining = Math.Max( 0, race?.CheckpointsRemaining ?? 0 ),
				TotalCheckpoints = Math.Max( 0, race?.CheckpointCount ?? 0 ),
				Mode = race?.Mode ?? RaceMode.Timed,
				TotalTime = race?.Time ?? TimeSpan.Zero
			} );
		}

		/// <summary>
		/// Uses the cached body, which may lag behind StatusManager.ClosestBody until the next
		/// position update.
		/// </summary>
		public double CalculateDistance( Position there )
		{
			return GPSUtil.CalculateDistance( this.cachedBody, this.CurrentPosition, there );
		}

		/// <summary>
		/// Tries the closest body first, then scans the system. Both comparisons ignore case, and
		/// the result is null when there is no system or no match.
		/// </summary>
		protected virtual Body? FindBodyInCurrentSystem( string bodyName )
		{
			var system = screenManager.StatusManager.CurrentSystem;
			if ( system is null )
			{
				return null;
			}

			// Check if ClosestBody matches the requested body first to avoid expensive system scan
			var closest = screenManager.StatusManager.ClosestBody;
			if ( closest != null && closest.Name.Equals( bodyName, StringComparison.OrdinalIgnoreCase ) )
			{
				return closest;
			}

			return system.Bodies.FirstOrDefault( b => b.Name.Equals( bodyName, StringComparison.OrdinalIgnoreCase ) );
		}

		/// <summary>
		/// After this call, WaypointsFile is never null: a missing or unreadable file leaves an
		/// empty one, and read errors are only logged.
		/// </summary>
		public void LoadWaypoints()
		{
			try
			{
				if ( File.Exists( this.waypointsFilePath ) )
				{
					var data = JObject.Parse( File.ReadAllText( this.waypointsFilePath ) );
					this.WaypointsFile = data.ToObject<WaypointsFile>();

					this.ConvertWaypoints();
				}
			}
			catch ( Exception ex )
			{
				Trace.TraceError( $"Error reading '{waypointsFilePath}': {ex.GetErrorMessage()}" );
			}

			if ( this.WaypointsFile is null )
			{
				this.WaypointsFile = new WaypointsFile();
			}
		}

		/// <summary>
		/// A one-time key migration. It runs only when the recorded last-run version differs from
		/// the current version.
		/// </summary>
		private void ConvertWaypoints()
		{
			try
			{
				var programVersion = new Version( screenManager.Options.Version );
				var lastRunVersion = new Version( screenManager.Options.LastRunVersion );

				if ( lastRunVersion.Equals( programVersion ) )
				{
					return;
				}

				// 2.4.0.7 -> systems keys are now lower case.
				if ( lastRunVersion.CompareTo( new Version( 2, 4, 0, 7 ) ) < 0 )
				{
					// Keys are copied to arrays first because a dictionary cannot change while it
					// is being enumerated. Each entry is removed and then stored under its
					// lower-case key, both for bodies and for systems, which matches the
					// lower-casing in GetWaypointsBody.
					var systemNames = this.WaypointsFile.Systems.Keys.ToArray();

					foreach ( var systemName in systemNames )
					{
						var bodyNames = this.WaypointsFile.Systems[ systemName ].Keys.ToArray();
						foreach ( var bodyName in bodyNames )
						{
							var body = this.WaypointsFile.Systems[ systemName ][ bodyName ];
							this.WaypointsFile.Systems[ systemName ].Remove( bodyName );
							this.WaypointsFile.Systems[ systemName ][ bodyName.ToLowerInvariant() ] = body;
						}

						var newbody = this.WaypointsFile.Systems[ systemName ];
						this.WaypointsFile.Systems.Remove( systemName );
						this.WaypointsFile.Systems[ systemName.ToLowerInvariant() ] = newbody;
					}
				}
			}
			catch ( Exception ex )
			{
				Trace.TraceError( $"Error during conversion of waypoints: {ex.Message}" );
			}
		}

		/// <summary>
		/// Systems whose bodies all lack itineraries and POIs are dropped before writing. A system
		/// with no bodies at all also counts as empty.
		/// </summary>
		public void SaveWaypoints()
		{
			if ( this.WaypointsFile is null || waypointsFilePath is null )
			{
				return;
			}

			// Collect list of empty systems to be removed after enumeration completes
			var emptySystems = new List<string>();
			foreach ( var kvp in this.WaypointsFile.Systems )
			{
				// Check if all bodies in this system are empty
				var allBodiesEmpty = kvp.Value.Values.All( b =>
					( b.Itineraries is null || !b.Itineraries.Any() ) &&
					( b.POIs is null || !b.POIs.Any() ) );

				if ( allBodiesEmpty )
				{
					emptySystems.Add( kvp.Key );
				}
			}

			// Remove empty systems after enumeration
			foreach ( var systemName in emptySystems )
			{
				this.WaypointsFile.Systems.Remove( systemName );
			}

			try
			{
				// Backup waypoints
				var bakFilePath = waypointsFilePath + ".bak";
				// The old file is moved to .bak before the write, so a failed write still leaves
				// the previous contents in the backup. Backup errors are ignored.
				if ( File.Exists( waypointsFilePath ) )
				{
					File.Delete( bakFilePath );
					File.Move( waypointsFilePath, bakFilePath );
				}
			}
			catch
			{
				// Ignore errors
			}

			try
			{
				var settings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				};

				// Nulls are omitted, so absent lists are written as missing keys rather than null.
				File.WriteAllText( waypointsFilePath, JsonConvert.SerializeObject( this.WaypointsFile, Formatting.Indented, settings ) );
			}
			catch ( Exception ex )
			{
				Trace.TraceError( $"Error writing '{waypointsFilePath}': {ex.GetErrorMessage()}" );
			}
		}

		/// <summary>
		/// Merges a downloaded file into the local one, body by body, through AddPOI and
		/// AddItinerary, then saves. Any error, including a local file that was never loaded, is
		/// logged and the merge stops there.
		/// </summary>
		public async Task DownloadWaypoints()
		{
			try
			{
				var content = await HttpHelper.Client.GetStringAsync( "https://apps.waypoints-host.example/EliteG19s/waypoints.json" ).ConfigureAwait( false );
				var data = JObject.Parse( content );
				var newWaypoints = data.ToObject<WaypointsFile>();

				if ( newWaypoints?.Systems is null )
					return;

				// Merge downloaded waypoints with local waypoints
				foreach ( var systemName in newWaypoints.Systems.Keys )
				{
					var bodies = newWaypoints.Systems[ systemName ];

					foreach ( var bodyName in bodies.Keys )
					{
						var body = bodies[ bodyName ];
						// Creates the system and body entries locally when they are missing, so
						// downloaded data for new places has somewhere to go.
						var save = this.GetWaypointsBody( systemName, bodyName );

						if ( save is null )
							throw new Exception( "Could not import waypoints because the WaypointsFile has not been loaded" );

						if ( body.POIs is not null )
						{
							foreach ( var poi in body.POIs )
							{
								save.AddPOI( poi );
							}
						}

						if ( body.Itineraries is not null )
						{
							foreach ( var trip in body.Itineraries )
							{
								save.AddItinerary( trip );
							}
						}
					}
				}

				this.SaveWaypoints();
			}
			catch ( Exception ex )
			{
				Trace.TraceError( $"Error importing waypoints: {ex.GetErrorMessage()}" );
			}
		}

		/// <summary>
		/// An unknown waypoint is ignored without touching the current trip or race.
		/// </summary>
		public void SetSingleWaypoint( Position waypoint )
		{
			if ( waypoint.IsUnknown )
			{
				return;
			}

			// Clear any running race
			this.StopRace();

			// Clear the local trip
			this.ClearTrip();

			// When the touchdown location is known, it is queued after the waypoint, so the trip
			// continues back to the landing spot.
			this.waypoints.AddFirst( waypoint );
			if ( screenManager.StatusManager.TouchdownLocation != Position.UNKNOWN )
			{
				this.waypoints.AddLast( screenManager.StatusManager.TouchdownLocation );
			}
			this.SelectNextWaypoint( true );
		}

		public void MarkCurrentLocation( string? name = null )
		{
			Position waypoint = new Position( name, this.CurrentPosition );
			this.SetSingleWaypoint( waypoint );
			// Marks the new point as already reached, so the crossing handler ignores the arrival
			// the player is standing on.
			this.lastWaypointReached = waypoint;
		}

		/// <summary>
		/// A null trip changes nothing. stopRace false lets a race load its own itinerary without
		/// being stopped.
		/// </summary>
		public void SetItinerary( Itinerary trip, bool stopRace = true )
		{
			if ( trip != null )
			{
				this.ClearTrip( stopRace );
				foreach ( var waypoint in trip.Waypoints )
				{
					this.waypoints.AddLast( waypoint );
				}

				this.SelectNextWaypoint( true );
			}
		}

		public void StopRace()
		{
			this.Race?.StopRace();
			this.Race = null;
		}

		/// <summary>
		/// Selecting with an empty list publishes a no-target update, so displays clear at once.
		/// </summary>
		public void ClearTrip( bool stopRace = true )
		{
			if ( stopRace )
			{
				this.StopRace();
			}
			this.waypoints.Clear();
			this.currentTarget = null;
			this.lastWaypointReached = Position.UNKNOWN;
			this.SelectNextWaypoint( true );
		}

		/// <summary>
		/// A null target makes the next selection start again from the first waypoint.
		/// </summary>
		public void RestartTrip()
		{
			this.currentTarget = null;
			this.SelectNextWaypoint( true );
		}

		/// <summary>
		/// Only a fighter maps to SLF. SRV and on-foot both map to SRV.
		/// </summary>
		private VehicleType GetCurrentVehicleType()
		{
			var status = this.screenManager?.StatusManager;
			if (status?.IsInFighter == true)   return VehicleType.SLF;
			if (status?.IsInSrv == true)       return VehicleType.SRV;
			return VehicleType.SRV; // default while on foot
		}

		/// <summary>
		/// Returns without change when the trip, mode or difficulty is missing. Otherwise it
		/// replaces any running race and checks the start status right away.
		/// </summary>
		internal void StartRace( string? selectedTrip, string? selectedMode, string? selectedDiff, string? selectedMusic )
		{
			if ( selectedTrip is null || selectedMode is null || selectedDiff is null )
				return;

			this.StopRace();

			this.Race = new Race( this, selectedTrip, selectedMode, selectedDiff, selectedMusic );
			this.Race.VehicleType = this.GetCurrentVehicleType();
			this.Race.StartRace();
			this.EvaluateRaceStartStatus();
		}

		internal void StartRace( Race race )
		{
			if ( race is null )
				return;

			this.StopRace();

			// A race with variants is rebuilt as a new Race with no itinerary ("None"), and its
			// variants and layout are copied in. Without variants, the given instance is used as
			// is.
			if ( race.Variants is not null && race.Variants.Count > 0 )
			{
				// Create a multi-model generator with empty itinerary, then set all variants and the race layout.
				this.Race = new Race( this, race.Mode, race.Level, "None" );
				this.Race.Name = race.Name;
				foreach ( var kvp in race.Variants )
				{
					this.Race.Variants[ kvp.Key ] = kvp.Value;
				}
				this.Race.RaceLayout = race.RaceLayout;
			}
			else
			{
				// Fallback: single-model race (no variants)
				this.Race = race;
			}

			this.Race.VehicleType = this.GetCurrentVehicleType();
			this.Race.StartRace();
			this.EvaluateRaceStartStatus();
		}

		/// <summary>
		/// Cached per system address and body id. On a hit, the given body and options are not
		/// used, so a change to either does not rebuild the regions for the same body.
		/// </summary>
		internal List<( double tangentX, double tangentZ, double normalX, double normalZ )>? GetCachedRaceRegions( long systemAddress, int bodyId, Body body, Options.GPSOptions gpsOptions )
		{
			if ( _cachedRegions != null && _cachedRegionsSystemAddress == systemAddress && _cachedRegionsBodyId == bodyId )
			{
				return _cachedRegions;
			}

			var algGen = new RaceGenerator( body, gpsOptions );
			_cachedRegions = algGen.BuildShuffledRegions( systemAddress, bodyId, body );
			_cachedRegionsSystemAddress = systemAddress;
			_cachedRegionsBodyId = bodyId;
			return _cachedRegions;
		}

		/// <summary>
		/// Feeds the race one synthetic update with zero travel. Its start logic can then begin
		/// even if the player is already at the start.
		/// </summary>
		private void EvaluateRaceStartStatus()
		{
			if ( Race == null || this.CurrentPosition.IsUnknown )
			{
				return;
			}

			lock ( updateLock )
			{
				var target = this.currentTarget?.Value ?? Position.UNKNOWN;
				if ( target.IsUnknown )
				{
					return;
				}

				var distToTarget = GPSUtil.CalculateDistance( this.cachedBody, this.CurrentPosition, target );
				TimeSpan eta;
				if ( distToTarget < DistanceEpsilonMeters )
				{
					eta = TimeSpan.Zero;
				}
				else if ( this.AverageSpeed < SpeedEpsilonMs )
				{
					eta = TimeSpan.MaxValue;
				}
				else
				{
					eta = TimeSpan.FromSeconds( distToTarget / this.AverageSpeed );
				}

				var movement = new UpdateReceivedEventArgs
				{
					CurrentPosition = this.CurrentPosition,
					DistanceTraveled = 0,
					DistanceToNextWaypoint = distToTarget,
					Heading = this.heading,
					BearingToNextWaypoint = GPSUtil.CalculateBearingInRadians( this.CurrentPosition, target ),
					Speed = this.AverageSpeed,
					ETA = eta,
					Race = this.Race
				};

				// Trigger the race status update immediately as if a position update had just occurred.
				// This ensures the 'start check' timer starts as soon as the race is accepted,
				// even if the player is already at the destination.
				var radius = target.RadiusMeters > 0 ? target.RadiusMeters : DefaultWaypointRadiusMeters;
				// Uses the target radius when it is positive, and 20 m otherwise.
				this.Race.UpdateRaceStatus( false, movement, radius );
			}
		}

		/// <summary>
		/// Past the last node (or before the first, when moving back), Next or Previous returns
		/// null. That ends the trip with a no-target update.
		/// </summary>
		public void SelectNextWaypoint( bool selectNext = true )
		{
			if ( !this.waypoints.Any() )
			{
				currentTarget = null;
			}
			else if ( this.currentTarget == null )
			{
				currentTarget = this.waypoints.First;
			}
			else
			{
				currentTarget = selectNext ? currentTarget.Next : currentTarget.Previous;
			}

			this.lastGuidanceMoment = DateTime.UtcNow;

			var target = this.currentTarget?.Value ?? Position.UNKNOWN;
			if ( !target.IsUnknown )
			{
				// Listeners hear of the new waypoint before they receive its first distance
				// update.
				this.NewWaypoint?.Invoke( this, new NewWaypointEventArgs { Waypoint = this.currentTarget!.Value } );

				// Emit initial update so ETA and distance are correct from the start (not until position tick runs)
				var distToTarget = GPSUtil.CalculateDistance( this.cachedBody, this.CurrentPosition, target );
				// ETA follows the same rules as UpdatePosition: zero within 0.0001 m, max when
				// AverageSpeed is near zero, otherwise distance divided by AverageSpeed.
				this.LastUpdate = new UpdateReceivedEventArgs
				{
					CurrentPosition = this.CurrentPosition,
					DistanceTraveled = 0,
					DistanceToNextWaypoint = distToTarget,
					Heading = this.heading,
					BearingToNextWaypoint = GPSUtil.CalculateBearingInRadians( this.CurrentPosition, target ),
					Speed = this.AverageSpeed,
					ETA = distToTarget < DistanceEpsilonMeters ? TimeSpan.Zero : AverageSpeed < SpeedEpsilonMs ? TimeSpan.MaxValue : TimeSpan.FromSeconds( distToTarget / this.AverageSpeed ),
					Race = this.Race
				};
				this.UpdateReceived?.Invoke( this, this.LastUpdate );
			}
			else
			{
				this.LastUpdate = new UpdateReceivedEventArgs
				{
					CurrentPosition = this.CurrentPosition,
					DistanceTraveled = 0,
					DistanceToNextWaypoint = -1,
					Heading = this.heading,
					BearingToNextWaypoint = this.heading,
					Speed = this.AverageSpeed,
					ETA = TimeSpan.MaxValue,
					Race = this.Race
				};
				this.UpdateReceived?.Invoke( this, this.LastUpdate );
			}
		}

		// WAYPOINTS + POIS

		private WaypointsBody? GetWaypointsBody()
		{
			var systemName = screenManager.StatusManager.CurrentSystem?.Name;
			var bodyName = screenManager.StatusManager.ClosestBody?.Name;
			return this.GetWaypointsBody( systemName, bodyName );
		}

		/// <summary>
		/// Lower-cases both names and creates missing entries, so looking something up also adds
		/// empty entries to the file. Returns null only when the file or either name is absent.
		/// </summary>
		private WaypointsBody? GetWaypointsBody( string? systemName, string? bodyName )
		{
			if ( this.WaypointsFile is not null && systemName is not null && bodyName is not null )
			{
				systemName = systemName.ToLowerInvariant();
				bodyName = bodyName.ToLowerInvariant();
				if ( !this.WaypointsFile.Systems.TryGetValue( systemName, out var systemBodies ) )
				{
					systemBodies = new SortedDictionary<string, WaypointsBody>();
					this.WaypointsFile.Systems[ systemName ] = systemBodies;
				}

				if ( !systemBodies.TryGetValue( bodyName, out var waypoints ) )
				{
					waypoints = new WaypointsBody();
					systemBodies[ bodyName ] = waypoints;
				}

				return waypoints;
			}

			return null;
		}

		/// <summary>
		/// Returns null when there is no save for the current body or it has no itineraries.
		/// </summary>
		public IEnumerable<Itinerary>? GetLocalTrips()
		{
			var save = this.GetWaypointsBody();
			if ( save is null || save.Itineraries is null )
			{
				return null;
			}

			// Lazily evaluated. Unnamed or empty trips are skipped, and the rest are sorted by the
			// distance from the current position to each trip's first waypoint, measured when the
			// sequence is enumerated.
			return save.Itineraries
						.Where( trip => !string.IsNullOrEmpty( trip.Name ) && trip.Waypoints is not null && trip.Waypoints.Any() )
						.Select( trip => new { trip, start = trip.Waypoints.First() } )
						.Select( a => new { a, distance = GPSUtil.CalculateDistance( this.screenManager.StatusManager.ClosestBody, this.CurrentPosition, a.start ) } )
						.OrderBy( a => a.distance )
						.Select( a => a.a.trip );
		}

		public void RemoveItinerary( Itinerary itinerary )
		{
			var save = this.GetWaypointsBody();
			if ( save is not null && save.Itineraries is not null )
			{
				save.Itineraries.Remove( itinerary );
			}
		}

		/// <summary>
		/// Named after the current position, or after the UTC time when the position is unknown. A
		/// known position also becomes the first waypoint. Returns null when there is no save for
		/// the current body.
		/// </summary>
		public Itinerary? AddNewItinerary()
		{
			string name;
			var pos = this.screenManager.StatusManager.CurrentPosition;
			if ( !pos.IsUnknown )
			{
				name = "Trip @" + GPSUtil.CreateWaypointName( pos );
			}
			else
			{
				name = $"Trip {DateTime.UtcNow}";
			}

			Itinerary itinerary = new Itinerary { Name = name };

			if ( !pos.IsUnknown )
			{
				itinerary.Waypoints.Add( pos );
			}

			var save = this.GetWaypointsBody();
			return save?.AddItinerary( itinerary );
		}

		public void SavePOI()
		{
			this.SavePOI( this.CurrentPosition );
		}

		/// <summary>
		/// Stores a copy of the position. Past 100 entries the oldest is dropped, so the list keeps
		/// the most recent scans.
		/// </summary>
		public void RecordOrganicScan( Position position )
		{
			if ( position.IsUnknown ) return;

			lock ( this.pathLock )
			{
				this.organicScanPositions.Add( new Position( position.Name, position ) );
				while ( this.organicScanPositions.Count > MaxOrganicScans )
				{
					this.organicScanPositions.RemoveAt( 0 );
				}
			}
		}

		public void ClearOrganicScans()
		{
			lock ( this.pathLock )
			{
				this.organicScanPositions.Clear();
			}
		}

		/// <summary>
		/// The POI is saved to disk at once. RemovePOI below only changes memory and relies on a
		/// later save.
		/// </summary>
		public void SavePOI( Position poi )
		{
			if ( poi.IsUnknown )
			{
				return;
			}

			var save = this.GetWaypointsBody();
			save?.AddPOI( poi );
			this.SaveWaypoints();
		}

		public void RemovePOI( Position poi )
		{
			var save = this.GetWaypointsBody();
			save?.RemovePOI( poi );
		}

		/// <summary>
		/// The current position is read once when this method is called. Sorting and distance
		/// calculation happen lazily when the caller enumerates the result.
		/// </summary>
		public IEnumerable<(Position poi, double distance)>? GetLocalPOIs()
		{
			var here = this.CurrentPosition;
			var systemName = screenManager.StatusManager.CurrentSystem?.Name;
			var bodyName = screenManager.StatusManager.ClosestBody?.Name;
			var save = this.GetWaypointsBody( systemName, bodyName );
			if ( save?.POIs is not null && save.POIs.Any() )
			{
				var pois = save.POIs
						.Select( poi => new { poi, distance = GPSUtil.CalculateDistance( this.screenManager.StatusManager.ClosestBody, here, poi ) } )
						.OrderBy( a => a.distance )
						.Select( a => ( a.poi, a.distance ) )
						;

				return pois;
			}

			return null;
		}

		/// <summary>
		/// Maps each body name in the current system to that body's POI collection, sorted by body
		/// name. Returns null when the system is unknown or has no entry in the file.
		/// </summary>
		public SortedDictionary<string, IEnumerable<Position>>? GetSystemPOIs()
		{
			var systemName = this.screenManager.StatusManager.CurrentSystem?.Name?.ToLowerInvariant();
			if ( string.IsNullOrEmpty( systemName ) )
				return null;

			if ( this.WaypointsFile!.Systems.TryGetValue( systemName, out var allBodies ) )
			{
				var allPois = new SortedDictionary<string, IEnumerable<Position>>();
				foreach ( var body in allBodies.Keys )
				{
					var pois = allBodies[ body ];
					allPois[ body ] = pois.POIs!;
				}

				return allPois;
			}

			return null;
		}
	}
}
