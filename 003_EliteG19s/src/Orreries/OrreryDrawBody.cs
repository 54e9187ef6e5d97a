/*
 * Builds and drives a drawable orrery: a tree of draw bodies that mirrors an OrreryBody tree, each
 * with a six-vertex mesh, brushes, ring pieces, orbit outlines and a pool of orbit trail segments.
 * The root's constructor recurses through CreateMesh, which sizes each child, places its orbit
 * outside the envelope of earlier siblings, sets its ellipse, focal point and rotation, and
 * creates its orbit and ring objects; when the radius scale is above 1, a pass at scale 1 runs
 * first to record baseline distances for the scaled pass. Brushes come from Initialize or, on a
 * rebuild, from RefreshPresentationMetadata. Each frame, Update or AdvanceAbsoluteTo moves bodies
 * parent before child, because a child's position is computed from its parent's mesh position.
 * Render then projects the meshes and refills the trail segments, GetDrawObjects or
 * AppendDrawObjects collect everything for back-to-front sorting by the nested comparer, and Draw
 * paints each body shaded toward its nearest star ancestor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDDBInfo.Models.Spansh;
using EliteG19s.Utilities;
using MeThreeD;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using Color = SharpDX.Color;
using Ellipse = SharpDX.Direct2D1.Ellipse;
using TimeProvider = EliteG19s.Utilities.TimeProvider;

namespace EliteG19s.Orreries
{
    public class OrreryDrawBody : IOrreryDrawObject, IDisposable
    {
        /// <summary>
        /// Caps the step size in Update and converts orbital periods to ticks in
        /// ConfigureChildOrbit.
        /// </summary>
        public static readonly long TicksPerSecond = TimeSpan.TicksPerSecond;
        /// <summary>
        /// Sixty seconds of ticks, 600,000,000. It is the starting value of orbitTicks, which is
        /// assigned to the field directly, so OrbitSpeed stays 0 until the OrbitTicks setter runs.
        /// </summary>
        public static readonly double TicksPerMinute = TicksPerSecond * 60;
        public static readonly DateTime J2000 = new DateTime( 2000, 1, 1, 12, 0, 0 );

        /// <summary>
        /// Line width of planetary ring pieces, and a factor in the accretion disk band radii and
        /// widths.
        /// </summary>
        public const float RINGWIDTH = 2.5f;
        /// <summary>
        /// Size of the trail segment pool that CreateOrbit fills, and the range passed to the
        /// easing that sets maxLineSegments.
        /// </summary>
        public const int MAXORBITLINESEGMENTS = 200;
        public const float LittleBit = 0.001f;
        internal const float DefaultRadiusScale = 1.0f;
        private const double TwoPI = Math.PI * 2;

        public OrreryBody Body { get; }
        public CelestialBody CelestialBody { get; }
        public OrreryDrawBody Parent { get; private set; }
        public List<OrreryDrawBody> Children { get; private set; }
        public List<IOrreryDrawObject> AdditionalDrawObjects { get; private set; } = [];
        public List<OrreryRingObject> RingDrawObjects { get; private set; } = [];
        public List<OrreryOrbitObject> OrbitDrawObjects { get; private set; } = [];
        // Pooled orbit-line segments; the first orbitDrawObjectCount are refilled in place each Render.
        private readonly OrreryOrbitSegmentObject[] availableOrbitObjects = new OrreryOrbitSegmentObject[MAXORBITLINESEGMENTS];
        /// <summary>
        /// Number of leading entries of availableOrbitObjects that Render filled this frame.
        /// GetDrawObjects and AppendDrawObjects yield only that many, and a reset or an orbit too
        /// small to draw sets it to 0.
        /// </summary>
        private int orbitDrawObjectCount;
        /// <summary>
        /// Cache for TotalDistanceVector. A negative X marks it as not yet computed, and
        /// RefreshLayoutDistance writes that marker back.
        /// </summary>
        private SharpDX.Vector3 totalDistanceVector = new( -1, -1, -1 );
        /// <summary>
        /// Cache for CalculateMaxRingRadius, -1 until computed. ResetTargetGeometry sets it back to
        /// -1, so a rebuild also recomputes ringScale and ringOffset.
        /// </summary>
        private float maxRingRadius = -1;
        /// <summary>
        /// App tick of the last orbit advance. Update measures its step from here, and
        /// UpdatePosition and AdvanceAbsoluteTo overwrite it.
        /// </summary>
        private long lastUpdateTicks = -1;
        /// <summary>
        /// While true, the next Update with a positive step takes the absolute phase from
        /// OrreryOrbitCalculator instead of integrating. AdvanceAbsoluteTo also clears it.
        /// </summary>
        private bool isFirstUpdate = true;
        private Color baseColor;
        private double orbitTicks = TicksPerMinute;
        /// <summary>
        /// Both are set by CalculateMaxRingRadius. ringScale shrinks the real ring radii so the
        /// outer ring stays within four display radii. ringOffset pushes the rings out past the
        /// body's surface.
        /// </summary>
        private float ringScale = 0;
        private float ringOffset = 0;
        private readonly IOrreryGraphicsProvider graphicsProvider;
        private readonly IOrreryClock clock;
        private float radiusScale = DefaultRadiusScale;
        /// <summary>
        /// Orbit distance this child received in the last layout at radius scale 1. A scaled layout
        /// uses it as a lower bound, so scaled orbits stay at least this far out.
        /// </summary>
        private double baselineDisplayDistance;
        private bool hasBaselineDisplayDistance;
        /// <summary>
        /// Distance used to order and space the children. A distance of 0 is replaced by 1.
        /// </summary>
        private double layoutDistance;
        /// <summary>
        /// Mean position on the orbit in units of π, wrapped by the modulo 2 in Update. The Kepler
        /// solve turns it into Theta.
        /// </summary>
        private double positionOnOrbit;
        /// <summary>
        /// Together with starImageWasStar, the key of the cached star bitmap, compared in
        /// RefreshPresentationMetadata. starImageResolved is false until the first check.
        /// </summary>
        private string starImageSubType;
        private bool starImageWasStar;
        private bool starImageResolved;
        /// <summary>
        /// Lower and upper bounds for the trail segment count, fixed from the render width at
        /// construction.
        /// </summary>
        private readonly int minLineSegments;
        private readonly int maxLineSegments;
        /// <summary>
        /// Translation to the focal point followed by the orbit rotation, set in CreateOrbit.
        /// Render adds the parent translation each frame.
        /// </summary>
        private Matrix orbitTransformationMatrix;
        /// <summary>
        /// Screen-space angle from this body toward its star, damped across frames in Draw. It
        /// stays NaN until the body is first drawn at least 2 pixels from the star.
        /// </summary>
        private double smoothedLightAngle = double.NaN;

        public Vector3 FocalPoint { get; private set; }
        public Vector3 DistanceVector { get; set; }
        public double InitialAngle { get; set; }
        public float Radius { get; set; }
        internal float VisualRadius => Radius;
        internal float RadiusScale => radiusScale;

        /// <summary>
        /// Setting the period also sets OrbitSpeed to its reciprocal, the fraction of a revolution
        /// per tick. A period of 0 gives speed 0, so the body does not advance. Example: a
        /// 100-second period is 1,000,000,000 ticks, which gives a speed of 1e-9.
        /// </summary>
        public double OrbitTicks
        {
            get => orbitTicks;
            set
            {
                orbitTicks = value;
                OrbitSpeed = value == 0 ? 0 : 1 / value;
            }
        }

        public Mesh Mesh { get; }
        public Mesh OrbitMesh { get; }
        /// <summary>
        /// Multiplier on the orbital speed in Update. At 1 the body runs at OrbitSpeed.
        /// </summary>
        public double Velocity { get; set; } = 1;
        /// <summary>
        /// Current orbit angle divided by π, as produced by the Kepler solve or the absolute phase.
        /// ApplyOrbitalPosition places the body from it, and Render starts the trail from it.
        /// </summary>
        public double Theta { get; set; }
        public SolidColorBrush BaseBrush { get; private set; }
        public RadialGradientBrushWithStops DayBrush { get; private set; }
        public RadialGradientBrushWithStops NightBrush { get; private set; }
        public Bitmap StarImage { get; private set; }
        private bool hasDisposed;

        public Vector3 Position => Mesh.Position;
        public double OrbitSpeed { get; private set; }
        internal double LayoutEnvelope { get; private set; }

        /// <summary>
        /// Sum of this body's DistanceVector and those of all its ancestors, computed once and
        /// cached. Example: a parent at (5,0,5) under a root at zero, with this body at (2,0,2),
        /// gives (7,0,7). Changing DistanceVector does not clear the cache; RefreshLayoutDistance
        /// does.
        /// </summary>
        public Vector3 TotalDistanceVector
        {
            get
            {
                if ( totalDistanceVector.X >= 0 )
                    return totalDistanceVector;

                var parentVector = Parent?.TotalDistanceVector ?? Vector3.Zero;
                totalDistanceVector = DistanceVector + parentVector;
                return totalDistanceVector;
            }
        }

        /// <summary>
        /// Screen positions and depths of the six mesh vertices from the last Render.
        /// </summary>
        public (Vector2 position, float z)[] RenderedMesh { get; private set; }
        /// <summary>
        /// Half the largest screen distance between opposite projected vertices, in pixels, from
        /// the last Render.
        /// </summary>
        public float RenderedRadius { get; private set; }
        /// <summary>
        /// Mean of the projected vertices, with the smallest and largest vertex depth. Draw culls
        /// the body when a depth falls outside 0 to 1.
        /// </summary>
        public (Vector2 ScreenPoint, float min, float max) RenderedPosition { get; private set; }
        public Matrix RotationMatrix { get; private set; }
        /// <summary>
        /// Width of the first trail segment. Render sets it and caps it at 2 for barycenters and at
        /// 5 for other bodies.
        /// </summary>
        public float MaxOrbitLineWidth { get; set; }
        /// <summary>
        /// ShowInformation makes Render draw the whole orbit trail instead of the provider's
        /// fraction.
        /// </summary>
        public HighlightTypes HighlightType { get; internal set; }

        /// <summary>
        /// The orbit ellipse's four axis extremes in local space. CreateOrbit fills them, and
        /// DetermineLineSegmentsCount projects them to measure the orbit's size on screen.
        /// </summary>
        private readonly Vector3[] orbitPoints = new Vector3[4];
        /// <summary>
        /// Reused buffer for the projections of orbitPoints.
        /// </summary>
        private readonly ( Vector2 Item1, float Item2 )[] orbitExtremes = new ( Vector2, float )[4];

        /// <summary>
        /// Builds the whole child tree through the internal constructor.
        /// </summary>
        public OrreryDrawBody( OrreryBody body, OrreryDrawBody parent, IOrreryGraphicsProvider graphicsProvider,
            IOrreryClock clock = null, float radiusScale = DefaultRadiusScale )
            : this( body, parent, graphicsProvider, clock, true, radiusScale )
        {
        }

        /// <summary>
        /// With createChildren false the body starts with an empty child list, which SetChildren
        /// and SetParent fill in later.
        /// </summary>
        internal OrreryDrawBody( OrreryBody body, OrreryDrawBody parent, IOrreryGraphicsProvider graphicsProvider,
            IOrreryClock clock, bool createChildren, float radiusScale = DefaultRadiusScale )
        {
            Body = body;
            Parent = parent;
            CelestialBody = Body.CelestialBody;
            this.graphicsProvider = graphicsProvider;
            // A null clock falls back to the shared system clock, and the children inherit it.
            this.clock = clock ?? SystemOrreryClock.Instance;
            // Scales below 1, NaN or infinity become 1.
            this.radiusScale = SanitizeRadiusScale( radiusScale );
            layoutDistance = CelestialBody.Distance == 0 ? 1 : CelestialBody.Distance;

            Mesh = new Mesh( 6 );
            OrbitMesh = new Mesh( 13 );
            RotationMatrix = Matrix.Identity;
            RenderedMesh = new ( Vector2, float )[6];
            // At least 8 segments, plus one more per 320 pixels of width. Example: 1920 wide gives
            // ceil(6) = 6, raised to 8; 3840 wide gives 12.
            minLineSegments = (int)Math.Max(8d, Math.Ceiling(graphicsProvider.Width / 320d));
            // Upper segment count, from an ease-out cubic over the width with MAXORBITLINESEGMENTS
            // and 1920 as its parameters.
            maxLineSegments = (int)Math.Ceiling(EasingFunctions.EaseOutCubic(graphicsProvider.Width, 0, MAXORBITLINESEGMENTS, 1920));
            // Each child's constructor receives this body as its parent, so it returns before
            // layout. Only the root runs layout, and its CreateMesh recursion positions the whole
            // tree.
            Children = createChildren
                ? Body.Children.Select( c => new OrreryDrawBody( c, this, graphicsProvider, this.clock, true, this.radiusScale ) ).ToList()
                : new List<OrreryDrawBody>();

            if ( parent != null )
                return;

            // The root stays at its mesh origin and does not orbit. Update and AdvanceAbsoluteTo
            // skip bodies whose DistanceVector is zero.
            DistanceVector = Vector3.Zero;
            CreateMeshWithBaseline(TimeProvider.DateTimeToAppTicks(this.clock.UtcNow));
            // CreateMesh creates ring objects only for children, so the root's rings are made
            // here, after layout.
            CreateRingObjects( graphicsProvider );
        }

        /// <summary>
        /// Used together with SetChildren for trees built with createChildren false.
        /// </summary>
        internal void SetParent( OrreryDrawBody parent ) => Parent = parent;

        /// <summary>
        /// A null list becomes empty, so the child loops can run.
        /// </summary>
        internal void SetChildren( List<OrreryDrawBody> children ) => Children = children ?? [];

        /// <summary>
        /// Sets the sanitized scale on the whole subtree. Radius does not change until a
        /// presentation radius refresh runs.
        /// </summary>
        internal void SetRadiusScale( float value )
        {
            radiusScale = SanitizeRadiusScale( value );
            if ( Children is null )
                return;

            foreach ( var child in Children )
                child.SetRadiusScale( radiusScale );
        }

        internal void RefreshLayoutDistance()
        {
            // A zero distance is laid out as 1.
            layoutDistance = CelestialBody.Distance == 0 ? 1 : CelestialBody.Distance;
            // Clears the TotalDistanceVector cache by writing back the negative-X marker.
            totalDistanceVector = new Vector3( -1, -1, -1 );
        }

        /// <summary>
        /// Rebuilds all geometry of the tree for a given time. When the scale is above 1, it first
        /// lays out at scale 1, which records each child's baselineDisplayDistance, then discards
        /// that geometry and restores the scale. The final pass refreshes radii and brushes, lays
        /// out again using the baselines as minimum distances, adds the root's rings and
        /// initializes the new ring and orbit objects.
        /// </summary>
        internal void RebuildTargetGeometry( long appTicks )
        {
            var nowUtc = TimeProvider.AppTicksToDateTime( appTicks );
            RefreshLayoutDistanceTree();
            // Disposes the existing rings and orbit objects first, because the creation methods
            // append to their lists.
            ResetTargetGeometry();
            if ( radiusScale > DefaultRadiusScale )
            {
                var visualRadiusScale = radiusScale;
                SetRadiusScale( DefaultRadiusScale );
                RefreshPresentationRadiusTree();
                CreateMesh( graphicsProvider, 0, nowUtc );
                // The scale-1 geometry was needed only to record baselines, so it is disposed
                // before the scaled pass.
                ResetTargetGeometry();
                SetRadiusScale( visualRadiusScale );
            }

            // Recomputes Radius at the restored scale and replaces any brush or star image whose
            // inputs changed.
            RefreshPresentationMetadataTree();
            CreateMesh( graphicsProvider, 0, nowUtc );
            CreateRingObjects( graphicsProvider );
            // The new ring and orbit objects must be initialized before they are drawn, and
            // Initialize is not rerun here.
            InitializeCreatedGeometry();
        }

        /// <summary>
        /// Layout at construction time. With a scale above 1 it runs the same two passes as
        /// RebuildTargetGeometry: scale 1 to record baselines, then the configured scale.
        /// </summary>
        private void CreateMeshWithBaseline( long appTicks )
        {
            var nowUtc = TimeProvider.AppTicksToDateTime( appTicks );
            if ( radiusScale == DefaultRadiusScale )
            {
                // At the default scale a single pass is enough.
                RefreshPresentationRadiusTree();
                CreateMesh( graphicsProvider, 0, nowUtc );
                return;
            }

            // The configured scale is kept here because SetRadiusScale overwrites the whole
            // subtree.
            var configuredRadiusScale = radiusScale;
            SetRadiusScale( DefaultRadiusScale );
            RefreshPresentationRadiusTree();
            CreateMesh( graphicsProvider, 0, nowUtc );
            // Drops the scale-1 orbit and ring objects before laying out again.
            ResetTargetGeometry();
            SetRadiusScale( configuredRadiusScale );
            RefreshPresentationRadiusTree();
            CreateMesh( graphicsProvider, 0, nowUtc );
        }

        /// <summary>
        /// Depth first, parent before children.
        /// </summary>
        private void RefreshLayoutDistanceTree()
        {
            RefreshLayoutDistance();
            if ( Children is null )
                return;

            foreach ( var child in Children )
                child.RefreshLayoutDistanceTree();
        }

        /// <summary>
        /// Radii first, then brushes and star images.
        /// </summary>
        private void RefreshPresentationMetadataTree()
        {
            RefreshPresentationRadiusTree();
            RefreshPresentationMetadataOnlyTree();
        }

        private void RefreshPresentationMetadataOnlyTree()
        {
            RefreshPresentationMetadata();
            if ( Children is null )
                return;

            foreach ( var child in Children )
                child.RefreshPresentationMetadataOnlyTree();
        }

        /// <summary>
        /// Sets each body's Radius to its unscaled size times the current scale, parent first.
        /// </summary>
        private void RefreshPresentationRadiusTree()
        {
            Radius = (float)CalculatePresentationRadius();
            if ( Children is null )
                return;

            foreach ( var child in Children )
                child.RefreshPresentationRadiusTree();
        }

        // Recreates the brushes and star image when the body's colour or star subtype changed.
        internal void RefreshPresentationMetadata()
        {
            // All three brushes are rebuilt together when any of them is missing or the resolved
            // colour changed; otherwise the existing ones are kept. The day brush uses 60 and the
            // night brush -50 as the gradient factory's second argument.
            var destinationBaseColor = OrreryColorResolver.DetermineBaseColor( CelestialBody );
            if ( BaseBrush is null || DayBrush is null || NightBrush is null || !baseColor.Equals( destinationBaseColor ) )
            {
                BaseBrush?.Dispose();
                BaseBrush = null;
                DayBrush?.Dispose();
                DayBrush = null;
                NightBrush?.Dispose();
                NightBrush = null;
                baseColor = destinationBaseColor;
                DayBrush = graphicsProvider.CreateRadialGradientBrush( baseColor, 60 );
                NightBrush = graphicsProvider.CreateRadialGradientBrush( baseColor, -50 );
                BaseBrush = graphicsProvider.CreateSolidColorBrush( baseColor );
            }

            var destinationIsStar = Body.IsStar;
            var destinationSubType = CelestialBody.SubType;
            // The star bitmap is reloaded on the first call, or when star status or subtype
            // changed (ordinal comparison). Non-stars store a null subtype and get no image.
            if ( !starImageResolved || starImageWasStar != destinationIsStar
                || !string.Equals( starImageSubType, destinationSubType, StringComparison.Ordinal ) )
            {
                StarImage?.Dispose();
                StarImage = null;
                starImageWasStar = destinationIsStar;
                starImageSubType = destinationIsStar ? destinationSubType : null;
                starImageResolved = true;
                if ( destinationIsStar )
                    StarImage = graphicsProvider.ConvertBitmap( StarImages.GetImage( destinationSubType ) );
            }
        }

        /// <summary>
        /// Tears down the generated geometry of the subtree, children first. Rings, orbit outlines
        /// and the whole trail pool are disposed, and the pool slots become null, so CreateOrbit
        /// must refill them before Render uses the trail. The ring caches reset so
        /// CalculateMaxRingRadius recomputes them, and RotationMatrix returns to identity.
        /// </summary>
        private void ResetTargetGeometry()
        {
            if ( Children != null )
            {
                foreach ( var child in Children )
                    child.ResetTargetGeometry();
            }

            if ( RingDrawObjects != null )
            {
                foreach ( var ringObject in RingDrawObjects )
                    ringObject.Dispose();
                RingDrawObjects.Clear();
            }

            if ( OrbitDrawObjects != null )
            {
                foreach ( var orbitObject in OrbitDrawObjects )
                    orbitObject.Dispose();
                OrbitDrawObjects.Clear();
            }

            for ( var i = 0; i < availableOrbitObjects.Length; ++i )
            {
                availableOrbitObjects[i]?.Dispose();
                availableOrbitObjects[i] = null;
            }

            orbitDrawObjectCount = 0;
            maxRingRadius = -1;
            ringScale = 0;
            ringOffset = 0;
            RotationMatrix = Matrix.Identity;
        }

        /// <summary>
        /// Initializes the objects created by a rebuild, children first. The root's pool is
        /// skipped, because CreateOrbit runs only for children.
        /// </summary>
        private void InitializeCreatedGeometry()
        {
            if ( Children != null )
            {
                foreach ( var child in Children )
                    child.InitializeCreatedGeometry();
            }

            if ( RingDrawObjects != null )
            {
                foreach ( var ringObject in RingDrawObjects )
                    ringObject.Initialize();
            }

            if ( OrbitDrawObjects != null )
            {
                foreach ( var orbitObject in OrbitDrawObjects )
                    orbitObject.Initialize();
            }

            if ( Parent == null )
                return;

            for ( var i = 0; i < availableOrbitObjects.Length; ++i )
                availableOrbitObjects[i]?.Initialize();
        }

        /// <summary>
        /// Initialized this instance.  Any public properties should have been set prior to running this.
        /// </summary>
        public void Initialize()
        {
            // Exceptions are traced and not rethrown, and the steps after the failing one,
            // including later children, do not run.
            try
            {
                // Sets the brushes and star image directly. RefreshPresentationMetadata is the
                // path that replaces them later.
                baseColor = OrreryColorResolver.DetermineBaseColor( CelestialBody );

                DayBrush = graphicsProvider.CreateRadialGradientBrush( baseColor, 60 );
                NightBrush = graphicsProvider.CreateRadialGradientBrush( baseColor, Body.IsStar ? -50 : -50 );
                BaseBrush = graphicsProvider.CreateSolidColorBrush( baseColor );

                if ( Body.IsStar )
                {
                    StarImage = graphicsProvider.ConvertBitmap( StarImages.GetImage( CelestialBody.SubType ) );
                }

                // Children are initialized before this body's rings and orbits.
                Children.ForEach( c => c.Initialize() );
                RingDrawObjects.ForEach( o => o.Initialize() );
                OrbitDrawObjects.ForEach( o => o.Initialize() );
                AdditionalDrawObjects.ForEach( o => o.Initialize() );
                // The root has no trail pool, and slots stay null for a body whose orbit was never
                // created.
                if ( Parent != null )
                {
                    foreach ( var orbit in availableOrbitObjects )
                        orbit?.Initialize();
                }
            }
            catch ( Exception e )
            {
                System.Diagnostics.Trace.TraceError( "Error creating OrreryDrawBody for " + Body.Name + ": " + e.Message );
                System.Diagnostics.Trace.TraceInformation( e.ToString() );
            }
        }

        /// <summary>
        /// Black holes get a generated accretion disk whether or not they report rings. Other
        /// bodies get pieces only for rings that pass GetVisibleRings.
        /// </summary>
        private void CreateRingObjects( IOrreryGraphicsProvider graphicsProvider )
        {
            if ( IsBlackHole() )
            {
                CreateBlackHoleAccretionDisk( graphicsProvider );
                return;
            }

            if ( CelestialBody.HasRings )
            {
                // Calculate the maximum radius of the rings to determine the progress along the range of rings
                var maxRadius = CalculateMaxRingRadius();

                var rings = GetVisibleRings();

                // Seeds the static noise generator from the system coordinates and this body's
                // distance, so the same body gets the same ring texture on each rebuild.
                var hash = Body.OrrerySystem.StarSystem.Coords.GetHashCode() +
                           (int)Math.Round(layoutDistance);
                SimplexNoise.Seed = hash % int.MaxValue;
                foreach ( var ring in rings )
                    CreateRingObjects( ring, graphicsProvider );
            }
        }

        /// <summary>
        /// Exact, case-sensitive subtype matches.
        /// </summary>
        private bool IsBlackHole() => CelestialBody.SubType == "Black Hole" || CelestialBody.SubType == "Supermassive Black Hole";

        /// <summary>
        /// Builds the disk as eight bands from 1.3 to 4.1 body radii, plus a photon ring. The ring
        /// list is cleared first.
        /// </summary>
        private void CreateBlackHoleAccretionDisk( IOrreryGraphicsProvider graphicsProvider )
        {
            System.Diagnostics.Trace.TraceInformation( "Creating accretion disk for black hole: " + Body.Name );
            
            // Remove any existing ring objects for black holes
            RingDrawObjects.Clear();
            
            var baseRadius = Radius;

            // Band i spans radius times (1.3 + 2.2n) to radius times (1.6 + 2.5n), where n = i/7.
            // Example: band 0 covers 1.3r to 1.6r, and band 7 covers 3.5r to 4.1r, the outer edge
            // CalculateMaxRingRadius uses for black holes.
            var diskBands = 8;
            for ( var i = 0; i < diskBands; i++ )
            {
                var normalized = i / (float)(diskBands - 1);
                var bandInnerRadius = baseRadius * (1.3f + normalized * 2.2f);
                var bandOuterRadius = baseRadius * (1.6f + normalized * RINGWIDTH);

                // Outer bands are fainter.
                var bandWeight = 1f - normalized * 0.5f;

                // Band progress n picks the colour and line width inside CreateAccretionDiskRing.
                CreateAccretionDiskRing( bandInnerRadius, bandOuterRadius, normalized, bandWeight, graphicsProvider );
            }

            CreatePhotonRing( baseRadius, graphicsProvider );
            
            System.Diagnostics.Trace.TraceInformation( $"Accretion disk created for {Body.Name}: {RingDrawObjects.Count} ring objects" );
        }

        /// <summary>
        /// Two rings, at 1.15r and 1.25r, each split into four quadrant objects whose weights make
        /// the front brightest.
        /// </summary>
        private void CreatePhotonRing( float baseRadius, IOrreryGraphicsProvider graphicsProvider )
        {
            var photonRingRadius = baseRadius * 1.15f;
            
            // Colour components are on a 0 to 255 scale, the same as the disk gradient.
            var photonRingColor = new Vector4( 200.0f, 225.0f, 255.0f, 255.0f );

            // Bright inner photon ring
            for ( var quad = 0; quad < 4; quad++ )
            {
                float centerWeight;
                // Front 1.0, top 0.8, back 0.5, bottom 0.4. The weight goes both to the ring's
                // constructor and to its Opacity.
                switch ( quad )
                {
                    case (int)OrbitQuadrant.Back: centerWeight = 0.50f; break;
                    case (int)OrbitQuadrant.Bottom: centerWeight = 0.40f; break;
                    case (int)OrbitQuadrant.Front: centerWeight = 1.00f; break;
                    case (int)OrbitQuadrant.Top: centerWeight = 0.80f; break;
                    default: centerWeight = 1.0f; break;
                }
                var photonRing = new OrreryRingObject( this, photonRingRadius, 1.25f, "Accretion", centerWeight, (OrbitQuadrant)quad, graphicsProvider );

                photonRing.Color = photonRingColor;
                photonRing.Opacity = centerWeight;
                RingDrawObjects.Add( photonRing );
            }

            // Softer secondary ring
            var secondaryRadius = baseRadius * 1.25f;
            var secondaryColor = new Vector4( 170.0f, 195.0f, 255.0f, 255.0f );

            for ( var quad = 0; quad < 4; quad++ )
            {
                float secondaryWeight;
                // Same quadrant order as the inner ring, at roughly half its strength.
                switch ( quad )
                {
                    case (int)OrbitQuadrant.Back: secondaryWeight = 0.28f; break;
                    case (int)OrbitQuadrant.Bottom: secondaryWeight = 0.22f; break;
                    case (int)OrbitQuadrant.Front: secondaryWeight = 0.55f; break;
                    case (int)OrbitQuadrant.Top: secondaryWeight = 0.45f; break;
                    default: secondaryWeight = 0.45f; break;
                }
                var secondaryRing = new OrreryRingObject( this, secondaryRadius, 2.25f, "Accretion", secondaryWeight, (OrbitQuadrant)quad, graphicsProvider );

                secondaryRing.Color = secondaryColor;
                secondaryRing.Opacity = secondaryWeight;
                RingDrawObjects.Add( secondaryRing );
            }
        }

        /// <summary>
        /// Fills one band with concentric ring pieces, four quadrants per radius.
        /// </summary>
        private void CreateAccretionDiskRing( float innerRadius, float outerRadius, float ringProgress,
            float weight, IOrreryGraphicsProvider graphicsProvider )
        {
            // Line width shrinks with band progress as 2.5 × (2.5 − 1.8p): 6.25 at p = 0 and 1.75
            // at p = 1.
            var ringWidth = RINGWIDTH * ( RINGWIDTH - ringProgress * 1.8f );
            // The step is 0.3 of the provider's ring step, capped at 0.5, and each band gets at
            // least 3 radii. Example: a band 0.3 wide with a ring step of 0.01 gives a step of
            // 0.003 and 100 radii.
            var stepSize = Math.Min(0.5f, graphicsProvider.RingStepSize * 0.3f);
            var iterations = Math.Max(3, (int)Math.Round((outerRadius - innerRadius) / stepSize));

            for ( var i = 0; i < iterations; i++ )
            {
                // Spreads the radii evenly from the inner to the outer radius, both included.
                var positionWeight = i / (float)Math.Max(1, iterations - 1);
                var radius = innerRadius + (outerRadius - innerRadius) * positionWeight;

                // Colour progress shifts by at most 0.05 across one band.
                var color = GetAccretionDiskColor( ringProgress + positionWeight * 0.05f );

                for ( var quad = 0; quad < 4; quad++ )
                {
                    float radialWeight;
                    switch ( quad )
                    {
                        case (int)OrbitQuadrant.Back: radialWeight = 0.50f; break;
                        case (int)OrbitQuadrant.Bottom: radialWeight = 0.40f; break;
                        case (int)OrbitQuadrant.Front: radialWeight = 1.00f; break;
                        case (int)OrbitQuadrant.Top: radialWeight = 0.80f; break;
                        default: radialWeight = 1.0f; break;
                    }
                    // The weight is the band weight times the quadrant weight, and Opacity adds a
                    // further factor of 0.9.
                    var ringObject = new OrreryRingObject( this, radius, ringWidth, "Accretion", weight * radialWeight, (OrbitQuadrant)quad, graphicsProvider );

                    ringObject.Color = color;
                    ringObject.Opacity = weight * 0.9f * radialWeight;
                    RingDrawObjects.Add( ringObject );
                }
            }
        }

        /// <summary>
        /// Piecewise linear colour by progress, clamped to 0–1, with stops at 0.12, 0.35 and 0.65.
        /// Example: 0.5 lies halfway between 0.35 and 0.65, so the colour is halfway from
        /// (255,230,100) to (255,130,35), about (255,180,67.5).
        /// </summary>
        private Vector4 GetAccretionDiskColor( float ringProgress )
        {
            ringProgress = MathUtil.Clamp( ringProgress, 0f, 1f );

            if ( ringProgress < 0.12f )
            {
                var fraction = ringProgress / 0.12f;
                return Vector4.Lerp( new Vector4( 180.0f, 210.0f, 255.0f, 255.0f ), new Vector4( 255.0f, 255.0f, 245.0f, 255.0f ), fraction );
            }

            if ( ringProgress < .35f )
            {
                var fraction = (ringProgress - 0.12f) / (.23f);
                return Vector4.Lerp( new Vector4( 255.0f, 255.0f, 245.0f, 255.0f ), new Vector4( 255.0f, 230.0f, 100.0f, 255.0f ), fraction );
            }

            if ( ringProgress < .65f )
            {
                var fraction = (ringProgress - .35f) / (.30f);
                return Vector4.Lerp( new Vector4( 255.0f, 230.0f, 100.0f, 255.0f ), new Vector4( 255.0f, 130.0f, 35.0f, 255.0f ), fraction );
            }

            else
            {
                // Outer disk: yellow to red, with slight thermal drop-off
                var fraction = ( ringProgress - 0.65f ) / 0.35f;
                return Vector4.Lerp( new Vector4( 255.0f, 130.0f, 35.0f, 255.0f ), new Vector4( 180.0f, 25.0f, 5.0f, 255.0f ), fraction );
            }
        }

        /// <summary>
        /// Returns null when there are no rings, otherwise a deferred filter that reruns on every
        /// enumeration. On the main star, rings whose names end in " Belt" are dropped, and any
        /// ring with a weight of 0.01 or less is dropped.
        /// </summary>
        private IEnumerable<Ring> GetVisibleRings()
        {
            if ( CelestialBody.Rings is null )
                return null;
            if ( !CelestialBody.Rings.Any() )
                return null;

            return CelestialBody.Rings.Where( r =>
            {
                // Remove asteroid belts from mainStar
                if ( Body.IsMainStar && r.Name.EndsWith( " Belt", StringComparison.Ordinal ) )
                    return false;

                var weight = CalculateRingWeight( r );
                return weight > 0.01;
            } );
        }

        /// <summary>Calculate the maximum radius to determine the progress along the range of rings.</summary>
        private double CalculateMaxRingRadius()
        {
            // Computed once, until ResetTargetGeometry sets it back to -1.
            if (maxRingRadius < 0)
            {
                // Special case: black holes use consistent maximum radius
                if (IsBlackHole())
                {
                    maxRingRadius = Radius * 4.1f; // Matches the outer edge of the accretion disk
                    return maxRingRadius;
                }

                var rings = GetVisibleRings();
                // With no visible rings the radius is 0, and ringScale and ringOffset keep their
                // values.
                if ( rings is null || !rings.Any() )
                    maxRingRadius = 0;
                else
                {
                    // Calculate maximum unconstrained ring radius
                    var defaultMaxRadius = rings.Max( r => r.OuterRadius );

                    // Calculate maximum constrained ring radius
                    var maxConstrainedRadius = Radius * 4;
                    // Converts the outer ring's real radius to display units by its ratio to the
                    // body's real radius, then caps it at four display radii; ringScale is the
                    // shrink factor. Example: display radius 0.2, real radius 60000 and outer ring
                    // 300000 give 1.0 uncapped against a cap of 0.8, so ringScale is 0.8.
                    var unconstrainedRingRadius = (float)( defaultMaxRadius / CelestialBody.Radius ) * Radius;
                    maxRingRadius = Math.Min( maxConstrainedRadius, unconstrainedRingRadius );
                    if ( unconstrainedRingRadius > maxRingRadius )
                        ringScale = maxConstrainedRadius / unconstrainedRingRadius;
                    else
                        ringScale = 1;

                    //Calculate offset for ring positioning
                    var minRadius = rings.Min( r => r.InnerRadius );
                    minRadius *= ringScale;
                    // If the innermost ring would start inside the body plus 0.1, each ring shifts
                    // out by the gap plus 0.1. Example: radius 0.2 with the inner ring at 0.15
                    // gives an offset of 0.15, moving that ring to 0.3.
                    var innerRingRadius = (float)( minRadius / CelestialBody.Radius ) * Radius;
                    if ( innerRingRadius < Radius + 0.1f )
                    {
                        ringOffset = Math.Max( 0, Radius - innerRingRadius ) + 0.1f;
                    }
                    else
                    {
                        ringOffset = 0;
                    }

                    // The offset widens the returned radius, which CreateMesh adds to the child's
                    // envelope.
                    maxRingRadius += ringOffset;
                }
            }

            return maxRingRadius;
        }

        /// <summary>
        /// Lays out one ring as pieces spaced one ring step apart, from its display inner radius to
        /// its outer radius, each piece weighted by noise.
        /// </summary>
        private void CreateRingObjects( Ring ring, IOrreryGraphicsProvider graphicsProvider )
        {
            var ringRange = ring.OuterRadius - ring.InnerRadius;
            // Rings with no width or no mass produce nothing.
            if ( ringRange <= 0 || ring.Mass <= 0 )
                return;

            var constrainedInnerRadius = ringScale * ring.InnerRadius;
            var constrainedOuterRadius = ringScale * ring.OuterRadius;
            var innerRadius = (float)( constrainedInnerRadius / CelestialBody.Radius ) * Radius + ringOffset;
            var outerRadius = (float)( constrainedOuterRadius / CelestialBody.Radius ) * Radius + ringOffset;
            // Maps the weight w to 0.9w + 0.1, so a faint ring keeps some weight before noise.
            // Each piece's weight is then clamped to 0–1.
            var weight = (float)CalculateRingWeight( ring ) * 0.9f + 0.1f;

            var stepSize = graphicsProvider.RingStepSize;
            // One noise sample more than the rounded step count, so the array covers the loop,
            // which runs about range/step times with float accumulation.
            var iterations = (int)Math.Round( (outerRadius - innerRadius) / stepSize ) + 1;
            var simplexArr = SimplexNoise.Calc1D( iterations, 0.6f );

            var noiseIndex = 0;
            for ( var radius = innerRadius; radius < outerRadius; radius += stepSize )
            {
                var noise = simplexArr[noiseIndex++];
                noise = noise * 0.5f + 0.5f; // Normalize to 0-1 range
                var finalWeight = MathUtil.Clamp( weight * noise, 0f, 1f );

                CreateRingObject( radius, RINGWIDTH, ring.Type, finalWeight, graphicsProvider );
            }
        }

        /// <summary>
        /// Weight is the mass per unit area times 0.1. Zero mass or zero width gives 0, which
        /// GetVisibleRings filters out.
        /// </summary>
        private double CalculateRingWeight( Ring ring )
        {
            var range = Math.Abs( ring.OuterRadius - ring.InnerRadius );

            // Fixed weights for these named bodies in this one system when the ring mass is too small.
            if ( Body?.OrrerySystem?.StarSystem?.Id64 == 10477373803L && ring.Mass < 1e6 )
            {
                switch ( CelestialBody.Name.ToLowerInvariant() )
                {
                    case "jupiter": return 0.19;
                    case "saturn": return 1.25;
                    case "uranus": return 0.20;
                }
            }

            if ( ring.Mass <= 0 || range <= 0 )
                return 0;

            // Mass per unit of ring area
            var averageRadius = ring.OuterRadius + ring.InnerRadius;
            var ringArea = Math.PI * averageRadius * ( ring.OuterRadius - ring.InnerRadius );
            var massDensity = ringArea <= 0 ? 0 : ring.Mass / ringArea;

            return massDensity * 0.1;
        }

        /// <summary>
        /// Adds one piece per quadrant at a single radius, and each piece is a separate entry in
        /// the depth sort.
        /// </summary>
        private void CreateRingObject( float radius, float ringWidth, string ringType, float weight, IOrreryGraphicsProvider graphicsProvider )
        {
            for ( var quad = 0; quad < 4; quad++ )
                RingDrawObjects.Add( new OrreryRingObject( this, radius, ringWidth, ringType, weight, (OrbitQuadrant)quad, graphicsProvider ) );
        }

        /// <summary>
        /// Sorts in place, farthest from the camera first, with ties kept in list order. Lists with
        /// fewer than two entries are left unchanged. Passing the same comparer reuses its
        /// dictionary and entry list across calls.
        /// </summary>
        internal static void SortDrawObjects( List<IOrreryDrawObject> drawObjects, Vector3 cameraPosition, DrawObjectDistanceComparer comparer )
        {
            if ( drawObjects is null || drawObjects.Count < 2 )
                return;

            comparer ??= new DrawObjectDistanceComparer();
            comparer.Sort( drawObjects, cameraPosition );
        }

        /// <summary>
        /// Sorts by projected depth instead of distance. The null check on camera comes after the
        /// size check, so short lists return even when the camera is null.
        /// </summary>
        internal static void SortDrawObjects( List<IOrreryDrawObject> drawObjects, Camera camera, DrawObjectDistanceComparer comparer )
        {
            if ( drawObjects is null || drawObjects.Count < 2 )
                return;
            if ( camera is null )
                throw new ArgumentNullException( nameof( camera ) );

            comparer ??= new DrawObjectDistanceComparer();
            comparer.Sort( drawObjects, camera );
        }

        /// <summary>
        /// Advances the subtree to the given ticks, using the clock only for the absolute phase of
        /// a first update.
        /// </summary>
        public void Update( long ticks ) => Update( ticks, clock.UtcNow );

        /// <summary>
        /// Advances orbits by the elapsed ticks, then the ring and additional objects, then the
        /// children. Parent before child matters, because ApplyOrbitalPosition reads the parent's
        /// new mesh position.
        /// </summary>
        private void Update( long ticks, DateTime nowUtc )
        {
            var ticksSinceLast = ticks - lastUpdateTicks;

            // Steps longer than five seconds are cut to five, so a stall or the first call
            // (lastUpdateTicks -1) does not make the orbit jump. Example: 30 s since the last
            // update advances only 5 s of orbit.
            if ( ticksSinceLast > TicksPerSecond * 5 )
                ticksSinceLast = TicksPerSecond * 5;

            // A zero or negative step leaves the orbit and lastUpdateTicks unchanged, but rings
            // and children still update.
            var shouldRecalculateOrbit = ticksSinceLast > 0;
            if ( shouldRecalculateOrbit )
            {
                if ( DistanceVector != Vector3.Zero )
                {
                    double recalculatedTheta;
                    // The first update takes the calculator's absolute phase, and later updates
                    // integrate from it.
                    if ( isFirstUpdate )
                    {
                        var phase = OrreryOrbitCalculator.CalculateEffectivePhase( Body, nowUtc );
                        positionOnOrbit = phase.ParentAngle / Math.PI;
                        recalculatedTheta = phase.ExtendedAngle / Math.PI;
                        isFirstUpdate = false;
                    }
                    else
                    {
                        // The mean position advances by 2 per full period. Example: a 100 s period
                        // (1e9 ticks), a 1 s step (1e7 ticks) and Velocity 1 give 1e7 × 1e-9 × 2 =
                        // 0.02, which is 0.02π radians. The Kepler solve with the eccentricity
                        // turns this into the angle stored in Theta.
                        positionOnOrbit = ( positionOnOrbit + ticksSinceLast * OrbitSpeed * Velocity * 2 ) % 2;
                        recalculatedTheta = OrreryOrbitCalculator.SolveKeplerEquation( positionOnOrbit * Math.PI, CelestialBody.OrbitalEccentricity ) / Math.PI;
                    }

                    Theta = recalculatedTheta;
                    ApplyOrbitalPosition( recalculatedTheta );
                }

                lastUpdateTicks = ticks;
            }

            RingDrawObjects.ForEach( o => o.Update( ticks ) );
            AdditionalDrawObjects.ForEach( o => o.Update( ticks ) );

            // Update children
            foreach ( var child in Children )
                child.Update( ticks, nowUtc );
        }

        /// <summary>
        /// Projects this body and measures its screen size, refills the orbit trail behind the
        /// body, then recurses into the children. The trail points use the parent's current mesh
        /// position, so Render should run after the parent's update.
        /// </summary>
        public void Render( Camera camera )
        {
            camera.RenderMeshWithZ( Mesh, RenderedMesh );
            // Vertices 0–1, 2–3 and 4–5 are the opposite ends of the x, y and z axes, so each
            // half-length is a screen radius. Example: vertices 0 and 1 projected 20 pixels apart
            // give width1 = 10.
            var width1 = ( RenderedMesh[1].position - RenderedMesh[0].position ).Length() / 2f;
            var width2 = ( RenderedMesh[3].position - RenderedMesh[2].position ).Length() / 2f;
            var width3 = ( RenderedMesh[5].position - RenderedMesh[4].position ).Length() / 2f;
            var minZ = RenderedMesh[0].z;
            var maxZ = RenderedMesh[0].z;
            var centerPoint = RenderedMesh[0].position;
            for ( var i = 1; i < RenderedMesh.Length; ++i )
            {
                var (position, z) = RenderedMesh[i];
                minZ = Math.Min( minZ, z );
                maxZ = Math.Max( maxZ, z );
                centerPoint += position;
            }

            // The largest axis is used, so a body seen edge-on along one axis still shows its full
            // size.
            RenderedRadius = Math.Max( width1, Math.Max( width2, width3 ) );
            RenderedPosition = ( centerPoint / RenderedMesh.Length, minZ, maxZ );

            // The root has no orbit to draw.
            if ( Parent != null )
            {
                // A barycenter has radius 0, so its line width comes from its largest child.
                if ( CelestialBody.IsBarycenter && Children.Count > 0 )
                {
                    // Barycenter: a quarter of the largest child's rendered radius
                    MaxOrbitLineWidth = Math.Min( 2, Children.Max( k => k.RenderedRadius ) / 4f );
                }
                else
                {
                    // Normal body: a quarter of its own rendered radius
                    MaxOrbitLineWidth = Math.Min( 5, RenderedRadius / 4f );
                }

                // Zero when the orbit is too small on screen or lies outside the depth range.
                var lineCount = DetermineLineSegmentsCount( camera );
                if ( lineCount <= 0 )
                {
                    orbitDrawObjectCount = 0;
                }
                else
                {
                    // A body showing information gets its whole orbit; other bodies get the
                    // provider's fraction, clamped to 0–1. Example: 100 segments with a fraction
                    // of 0.3 gives 30, capped at the pool size.
                    var lineLengthFraction = MathUtil.Clamp( HighlightType == HighlightTypes.ShowInformation
                        ? 1f
                        : graphicsProvider.OrbitLineLength, 0f, 1f );
                    var activeLineCount = Math.Min( availableOrbitObjects.Length,
                        (int)( lineCount * lineLengthFraction ) );
                    if ( activeLineCount <= 0 )
                    {
                        orbitDrawObjectCount = 0;
                    }
                    else
                    {
                        // The step divides the full circle by lineCount, so a partial trail covers
                        // that fraction of the orbit.
                        var step = TwoPI / lineCount;

                        // Starts at the body's angle and steps toward smaller angles, so the trail
                        // runs back along the path the body came from, since Update increases
                        // Theta.
                        var position = Theta * Math.PI;
                        var parentTransformationMatrix = orbitTransformationMatrix * Matrix.Translation( Parent.Mesh.Position );
                        var startPoint = CalculateOrbitPoint( position, parentTransformationMatrix );
                        // Widths taper linearly from MaxOrbitLineWidth, dropping one share per
                        // segment. Example: a width of 4 over 8 segments gives 4, 3.5, …, 0.5.
                        var lineWidth = MaxOrbitLineWidth / activeLineCount;
                        var overLap = MaxOrbitLineWidth;
                        for ( var i = 0; i < activeLineCount; ++i )
                        {
                            // Requires CreateOrbit to have filled the pool, because
                            // ResetTargetGeometry leaves the slots null.
                            var orbitObject = availableOrbitObjects[i];

                            orbitObject.StartPoint = startPoint;
                            // Each segment's end point is the next segment's start, so the trail
                            // is continuous.
                            position = ( position - step ) % TwoPI;
                            startPoint = CalculateOrbitPoint( position, parentTransformationMatrix );
                            orbitObject.EndPoint = startPoint;
                            orbitObject.LineWidth = overLap;
                            orbitObject.PrepareForOrdering();

                            overLap -= lineWidth;
                        }

                        orbitDrawObjectCount = activeLineCount;
                    }
                }
            }

            foreach ( var child in Children )
                child.Render( camera );
        }

        /// <summary>
        /// Point on the orbit ellipse at the given angle, using the same (2π − angle) convention
        /// and transforms as CalculateOrbitalPosition, so the trail starts exactly at the body.
        /// </summary>
        private Vector3 CalculateOrbitPoint( double angle, Matrix transformationMatrix )
        {
            var x = DistanceVector.X * (float)Math.Cos( TwoPI - angle );
            var z = DistanceVector.Z * (float)Math.Sin( TwoPI - angle );
            return Vector3.TransformCoordinate( new Vector3( x, 0, z ), transformationMatrix );
        }

        /// <summary>
        /// Chooses how many segments the full orbit gets from the projected size of its four axis
        /// extremes. Under 1 pixel, or with all four extremes beyond the far depth or in front of
        /// the near depth, the result is 0; under 5 pixels it is 1; under 10 pixels it is 3.
        /// Otherwise a linear tween from minLineSegments toward maxLineSegments is driven by the
        /// share of the screen width covered, capped at 1.
        /// </summary>
        private int DetermineLineSegmentsCount( Camera camera )
        {
            var transformationMatrix = Matrix.Translation( FocalPoint ) * camera.CalculateTransformationMatrix(Parent.Position, RotationMatrix);
            for ( var k = 0; k < 4; k++ )
            {
                orbitExtremes[k] = camera.ProjectWithZ( orbitPoints[k], transformationMatrix );
            }

            // On-screen extent between the two extremes that MinMax returns.
            var (min, max) = orbitExtremes.MinMax();

            // What is the length on the screen?
            var distance = (double)( max.Item1 - min.Item1 ).Length();

            var all1AfterMaxRange = true;
            var all1BeforeMinRange = true;
            for ( var i = 0; i < orbitExtremes.Length; ++i )
            {
                all1AfterMaxRange &= orbitExtremes[ i ].Item2 > 1;
                all1BeforeMinRange &= orbitExtremes[ i ].Item2 < 0;
            }

            return distance switch
            {
                < 1 => 0,
                _ when distance < 1 || all1AfterMaxRange || all1BeforeMinRange => 0,
                < 5 => 1,
                < 10 => 3,
                _ => (int)Math.Round(
                    EasingFunctions.LinearTween( Math.Max( 0, Math.Min( 1, distance / graphicsProvider.Width ) ), minLineSegments, maxLineSegments - minLineSegments, 1 ) )
            };
            
        }

        /// <summary>
        /// Yields all draw objects of the subtree, farthest first by squared world distance.
        /// </summary>
        public IEnumerable<IOrreryDrawObject> GetOrderedDrawObjects( Vector3 cameraPosition ) =>
            GetDrawObjects().OrderByDescending( obj => ( cameraPosition - obj.Position ).LengthSquared() );

        /// <summary>
        /// Orders by projected depth, largest first.
        /// </summary>
        public IEnumerable<IOrreryDrawObject> GetOrderedDrawObjects( Camera camera )
        {
            if ( camera is null )
                throw new ArgumentNullException( nameof( camera ) );

            return GetDrawObjects().OrderByDescending( obj => camera.RenderWithZ( obj.Position ).Item2 );
        }

        /// <summary>
        /// Filtered variant. Bodies missing from visibleBodies drop out together with their rings
        /// and trail, while their children are still considered.
        /// </summary>
        internal IEnumerable<IOrreryDrawObject> GetOrderedDrawObjects( Vector3 cameraPosition,
            IReadOnlyList<OrreryDrawBody> visibleBodies, bool includeAdditionalDrawObjects ) =>
            GetDrawObjects( visibleBodies, includeAdditionalDrawObjects ).OrderByDescending( obj => ( cameraPosition - obj.Position ).LengthSquared() );

        private IEnumerable<IOrreryDrawObject> GetDrawObjects() => GetDrawObjects( null, true );

        /// <summary>
        /// The order is the children's objects, then this body, its rings, its additional objects
        /// and its active trail segments. AppendDrawObjects repeats this order, and the comparers
        /// fall back on it when distances are equal.
        /// </summary>
        private IEnumerable<IOrreryDrawObject> GetDrawObjects( IReadOnlyList<OrreryDrawBody> visibleBodies,
            bool includeAdditionalDrawObjects )
        {
            if ( Children != null )
            {
                foreach ( var childDrawObject in Children.SelectMany( child =>
                            child.GetDrawObjects( visibleBodies, includeAdditionalDrawObjects ) ) )
                {
                    yield return childDrawObject;
                }
            } 
            
            // Membership is checked by reference, not by Equals.
            if ( visibleBodies != null && !ContainsReference( visibleBodies, this ) )
            {
                yield break;
            }

            yield return this;

            if ( RingDrawObjects != null )
            {
                foreach ( var ringDrawObject in RingDrawObjects ) { yield return ringDrawObject; }
            } 
            
            if ( includeAdditionalDrawObjects && AdditionalDrawObjects != null )
            {
                foreach ( var additionalDrawObject in AdditionalDrawObjects ) { yield return additionalDrawObject; }
            }

            if ( orbitDrawObjectCount > 0 )
            {
                for ( var i = 0; i < orbitDrawObjectCount; ++i )
                    yield return availableOrbitObjects[i];
            }
        }

        /// <summary>
        /// Adds the same objects as GetDrawObjects, in the same order, to the caller's list without
        /// using an iterator.
        /// </summary>
        internal void AppendDrawObjects( IReadOnlyList<OrreryDrawBody> visibleBodies, bool includeAdditionalDrawObjects,
            List<IOrreryDrawObject> destination )
        {
            if ( destination is null )
                throw new ArgumentNullException( nameof( destination ) );

            // Same order as GetDrawObjects, so equal distances keep the same tie-breaking.
            if ( Children != null )
            {
                for ( var i = 0; i < Children.Count; ++i )
                    Children[i].AppendDrawObjects( visibleBodies, includeAdditionalDrawObjects, destination );
            }

            if ( visibleBodies != null && !ContainsReference( visibleBodies, this ) )
                return;

            destination.Add( this );

            // Rings before additional: mirrors GetDrawObjects exactly for the cached sort.
            if ( RingDrawObjects != null )
            {
                for ( var i = 0; i < RingDrawObjects.Count; ++i )
                    destination.Add( RingDrawObjects[i] );
            }

            if ( includeAdditionalDrawObjects && AdditionalDrawObjects != null )
            {
                for ( var i = 0; i < AdditionalDrawObjects.Count; ++i )
                    destination.Add( AdditionalDrawObjects[i] );
            }

            for ( var i = 0; i < orbitDrawObjectCount; ++i )
                destination.Add( availableOrbitObjects[i] );
        }

        internal int ActiveOrbitDrawObjectCount => orbitDrawObjectCount;

        /// <summary>
        /// Linear scan by reference. Equals on this type compares Body, which could match a
        /// different instance wrapping the same body.
        /// </summary>
        private static bool ContainsReference( IReadOnlyList<OrreryDrawBody> bodies, OrreryDrawBody candidate )
        {
            for ( var i = 0; i < bodies.Count; ++i )
            {
                if ( ReferenceEquals( bodies[i], candidate ) )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Mass-weighted mean of the children's current mesh positions; a zero or negative total
        /// mass gives the origin. Example: masses 1 and 3 at x 0 and x 4 give x 3.
        /// </summary>
        public Vector3 CalculateCenterOfMass()
        {
            double totalMass = 0;
            double weightedX = 0, weightedY = 0, weightedZ = 0;

            foreach ( var child in Children )
            {
                var mass = child.Body.Mass;
                totalMass += mass;
                weightedX += mass * child.Mesh.Position.X;
                weightedY += mass * child.Mesh.Position.Y;
                weightedZ += mass * child.Mesh.Position.Z;
            }

            if ( totalMass <= 0 )
                return Vector3.Zero;

            var centerX = weightedX / totalMass;
            var centerY = weightedY / totalMass;
            var centerZ = weightedZ / totalMass;

            return new Vector3( (float)centerX, (float)centerY, (float)centerZ );
        }

        /// <summary>
        /// Paints the body as a filled circle at its last rendered position, then adds a star
        /// bitmap, a corner highlight, or light and dark gradients facing the star. It reads
        /// RenderedPosition and RenderedRadius, and the star's RenderedPosition, so Render must run
        /// first.
        /// </summary>
        public void Draw( Camera camera, long ticks )
        {
            var position = RenderedPosition;
            var rectRadius = RenderedRadius;

            // Check if vertices are behind the camera or outside of z-ordering range
            if ( MathUtil.IsZero( rectRadius ) || rectRadius > graphicsProvider.Width ||
                RenderedPosition.min < 0f || RenderedPosition.max > 1f ||
                position.Item1.X + rectRadius < 0 || position.Item1.X - rectRadius > graphicsProvider.Width ||
                position.Item1.Y + rectRadius < 0 || position.Item1.Y - rectRadius > graphicsProvider.Height )
            {
                return;
            }

            // Should the brushes be more faded?
            var fading = Vector3.Distance( camera.Position, Mesh.Position ) - 5;
            fading = Math.Clamp( fading, 0, 100 ) / 125;

            BaseBrush.Color = graphicsProvider.GetColor(baseColor, (int)( fading * -100 ));
            var lightBrush = DayBrush.Brush;
            var darkBrush = NightBrush.Brush;
            lightBrush.Opacity = darkBrush.Opacity = 1 - fading;

            var ellipse = new Ellipse( position.Item1, rectRadius, rectRadius );
            graphicsProvider.RenderTarget.FillEllipse( ellipse, BaseBrush );
            // Below 2 pixels only the flat disc is drawn.
            if ( rectRadius < 2 )
                return;

            // The nearest star ancestor supplies the light direction.
            var star = Parent;
            while ( star != null && !star.Body.IsStar )
                star = star.Parent;

            // Stars, and bodies with no star above them, are not shaded by a light direction.
            if ( star == null || Body.IsStar  )
            {
                // Draw a star image if we're rendering a star.
                if ( StarImage != null && rectRadius > 5 )
                {
                    var fromRect = new RawRectangleF( position.Item1.X - rectRadius, position.Item1.Y - rectRadius, position.Item1.X + rectRadius, position.Item1.Y + rectRadius );
                    graphicsProvider.RenderTarget.DrawBitmap( StarImage, fromRect, 1, BitmapInterpolationMode.NearestNeighbor );
                }
                // Otherwise draw a gradient light on top of the circle.
                else
                {
                    // Without a bitmap, the highlight is centred up and to the left by half a
                    // radius.
                    lightBrush.Center = position.Item1 - rectRadius / 2;
                    lightBrush.RadiusX = rectRadius * 3;
                    lightBrush.RadiusY = rectRadius * 3;
                    graphicsProvider.RenderTarget.FillEllipse( ellipse, lightBrush );
                }
            }
            else
            {
                // Light the side facing the star and darken the opposite side.
                var starToStarVector = star.RenderedPosition.Item1 - position.Item1;
                var starDistance = starToStarVector.Length();
                // Hold the previous angle while the body is within 2px of the star on screen.
                if (starDistance >= 2f)
                {
                    // The angle is in screen space and points from the body toward the star.
                    var rawLightAngle = Math.Atan2(starToStarVector.Y, starToStarVector.X);
                    if (double.IsNaN(smoothedLightAngle))
                    {
                        smoothedLightAngle = rawLightAngle;
                    }
                    else
                    {
                        // Shortest signed arc, then damp: 25% of the wrapped delta per frame.
                        var delta = rawLightAngle - smoothedLightAngle;
                        while (delta > Math.PI) delta -= TwoPI;
                        while (delta < -Math.PI) delta += TwoPI;
                        // Example: a smoothed angle of 170° and a raw angle of −170° give a raw
                        // delta of −340°, which wraps to +20°, so the angle moves 5° to 175°.
                        smoothedLightAngle += delta * 0.25;
                    }
                }
                // No angle known yet: no offset.
                var lightAngle = double.IsNaN(smoothedLightAngle) ? 0.0 : smoothedLightAngle;
                // The light centre sits 0.66 radius toward the star and the dark centre the same
                // distance away from it. The dark gradient is wider, 5r against 3r.
                var xOffset = rectRadius * 0.66 * Math.Cos(lightAngle);
                var yOffset = rectRadius * 0.66 * Math.Sin(lightAngle);
                lightBrush.Center = position.Item1 + new Vector2((float)xOffset, (float)yOffset);
                lightBrush.RadiusX = lightBrush.RadiusY = rectRadius * 3;

                var xDarkOffset = -xOffset;
                var yDarkOffset = -yOffset;
                darkBrush.Center = position.Item1 + new Vector2((float)xDarkOffset, (float)yDarkOffset);
                darkBrush.RadiusX = darkBrush.RadiusY = rectRadius * 5;

                // Dark first, with light drawn on top.
                graphicsProvider.RenderTarget.FillEllipse( ellipse, darkBrush );
                graphicsProvider.RenderTarget.FillEllipse( ellipse, lightBrush );
            }
        }

        /// <summary>
        /// Sets Theta and the last-update tick without moving the mesh or changing positionOnOrbit.
        /// The next Update integrates from the old positionOnOrbit over the time since these ticks.
        /// </summary>
        internal void UpdatePosition( double theta, long ticks )
        {
            Theta = theta;
            lastUpdateTicks = ticks;
        }

        // Recomputes the positions of this body and its children for the given time.
        public void RecalculateToNow( long appTicks )
        {
            var nowUtc = TimeProvider.AppTicksToDateTime(appTicks);
            RecalculateToNow(nowUtc, appTicks);
        }

        /// <summary>
        /// Parent before children, because each child reads its parent's new position.
        /// </summary>
        private void RecalculateToNow(DateTime nowUtc, long appTicks)
        {
            AdvanceAbsoluteTo(nowUtc, appTicks);
            foreach (var child in Children)
                child.RecalculateToNow(nowUtc, appTicks);
        }

        /*
         * Moves this body to its absolute orbital position at the given
         * time and updates its ring and additional draw objects.
         */
        internal void AdvanceAbsoluteTo( long appTicks )
        {
            AdvanceAbsoluteTo( TimeProvider.AppTicksToDateTime( appTicks ), appTicks );
        }

        /// <summary>
        /// Places the body at its absolute phase for the normalized time and marks integration as
        /// started, so the next Update advances from here by the ticks since appTicks. The ring and
        /// additional objects receive the same ticks.
        /// </summary>
        private void AdvanceAbsoluteTo( DateTime nowUtc, long appTicks )
        {
            nowUtc = OrreryOrbitCalculator.NormalizeUtc( nowUtc );

            if ( DistanceVector != Vector3.Zero )
            {
                var phase = OrreryOrbitCalculator.CalculateEffectivePhase( Body, nowUtc );
                positionOnOrbit = phase.ParentAngle / Math.PI;
                Theta = phase.ExtendedAngle / Math.PI;
                ApplyOrbitalPosition( Theta );
            }

            isFirstUpdate = false;
            lastUpdateTicks = appTicks;

            if ( RingDrawObjects is not null )
            {
                for ( var i = 0; i < RingDrawObjects.Count; ++i )
                    RingDrawObjects[ i ].Update( appTicks );
            }

            if ( AdditionalDrawObjects is not null )
            {
                for ( var i = 0; i < AdditionalDrawObjects.Count; ++i )
                    AdditionalDrawObjects[ i ].Update( appTicks );
            }
        }

        /// <summary>
        /// The orbit outline mesh is centred on the parent.
        /// </summary>
        private void ApplyOrbitalPosition( double actualPosition )
        {
            var parentPosition = Parent == null ? Vector3.Zero : Parent.Mesh.Position;
            Mesh.Position = CalculateOrbitalPosition( actualPosition, parentPosition );
            OrbitMesh.Position = parentPosition;
        }

        /// <summary>
        /// Computes the position at a given time without changing state, evaluating the parent
        /// chain recursively at the same time. A body whose DistanceVector is zero returns its
        /// current mesh position.
        /// </summary>
        internal Vector3 CalculatePositionAt( DateTime nowUtc )
            => CalculatePositionAtNormalized( OrreryOrbitCalculator.NormalizeUtc( nowUtc ) );

        private Vector3 CalculatePositionAtNormalized( DateTime nowUtc )
        {
            var state = Body.CalculateOrbitalStateAt( nowUtc );
            var parentPosition = Parent == null ? Vector3.Zero : Parent.CalculatePositionAtNormalized( nowUtc );
            return DistanceVector == Vector3.Zero
                ? Mesh.Position
                : CalculateOrbitalPosition( state.EffectiveEccentricAnomaly / Math.PI, parentPosition );
        }

        /// <summary>
        /// Maps an angle in units of π to a point: the ellipse point at (2 − a)π, shifted by the
        /// focal point, rotated into the orbit plane and moved to the parent. Example: a = 0.5
        /// gives an angle of 1.5π, with cos 0 and sin −1, so the local point is (0, 0,
        /// −DistanceVector.Z) before the shift.
        /// </summary>
        private Vector3 CalculateOrbitalPosition( double actualPosition, Vector3 parentPosition )
        {
            var angle = ( 2 - actualPosition ) * Math.PI;
            var x = DistanceVector.X * (float)Math.Cos( angle );
            var z = DistanceVector.Z * (float)Math.Sin( angle );
            return Vector3.TransformCoordinate(
                new Vector3( x, 0, z ) + FocalPoint,
                RotationMatrix * Matrix.Translation( parentPosition ) );
        }

        /// <summary>
        /// Sets a child's ellipse, focal point, period and orientation for a display distance.
        /// Eccentric orbits get a ratio b/a = √(1 − e²) and a focal offset of e × distance.
        /// Example: e = 0.6 and distance 10 give b/a = 0.8, so DistanceVector is (10, 0, 8) and
        /// FocalPoint is (−6, 0, 0).
        /// </summary>
        private void ConfigureChildOrbit( OrreryDrawBody planet, double displayDistance, DateTime nowUtc )
        {
            if ( planet.Body.CelestialBody.SemiMajorAxis > 0 && planet.Body.CelestialBody.OrbitalEccentricity > 0 )
            {
                var semiMajor = planet.Body.CelestialBody.SemiMajorAxis
                    ?? planet.Body.CelestialBody.Distance / 499.004;
                // Eccentricity is capped at 1, where the semi-minor axis becomes 0.
                var eccentricity = Math.Min(1, planet.Body.CelestialBody.OrbitalEccentricity);
                var semiMinor = semiMajor * Math.Sqrt(1 - eccentricity * eccentricity);
                var xAmp = semiMinor / semiMajor * displayDistance;
                var zAmp = Math.Sqrt( semiMajor * semiMajor - semiMinor * semiMinor ) / semiMajor * displayDistance;
                planet.FocalPoint = new Vector3( -(float)zAmp, 0, 0 );
                planet.DistanceVector = new Vector3( (float)displayDistance, 0, (float)xAmp );
            }
            else
            {
                // A missing or zero eccentricity gives a circle of the display distance, centred
                // on the parent.
                planet.FocalPoint = Vector3.Zero;
                planet.DistanceVector = new Vector3( (float)displayDistance, 0, (float)displayDistance );
            }

            // Provisional position until the first orbital update.
            planet.Mesh.Position = planet.DistanceVector;
            // The period is multiplied by ticks per second, so it is treated as a value in
            // seconds.
            planet.OrbitTicks = planet.CelestialBody.OrbitalPeriod * TicksPerSecond;

            // Orbital inclination of the orbit around the parent
            var orbitInclination = planet.CelestialBody.OrbitalInclination;

            // The argument of periapsis defines the direction of the periapsis within the orbital plane.
            var argumentOfPeriapsis = (float)planet.CelestialBody.ArgOfPeriapsis;

            // The longitude of the ascending node defines the direction of the ascending node in the reference plane.
            var longitudeOfAscendingNode = (float)planet.CelestialBody.AscendingNode;

            // In row-vector order the periapsis yaw applies first, then the inclination as roll,
            // then the ascending-node yaw, then the parent's rotation, so child orbits inherit the
            // parent's orientation.
            planet.RotationMatrix = Matrix.RotationYawPitchRoll( argumentOfPeriapsis, 0, 0 ) *
                                     Matrix.RotationYawPitchRoll( 0, 0, orbitInclination ) *
                                     Matrix.RotationYawPitchRoll( longitudeOfAscendingNode, 0, 0 ) * RotationMatrix;

            // Angle for the layout time, in units of π.
            planet.InitialAngle = planet.CalcInitialAngle(nowUtc);
        }

        //Very stable algorithm. (creates the correct default layout, relative to the parent).
        //Do not change for experimentation.
        private double CreateMesh( IOrreryGraphicsProvider graphicsProvider, int order, DateTime nowUtc )
        {
            //Update the mesh
            UpdateRadius( Radius );

            // Add distance between orbits of planets based on the level on which they exist
            // The parent system is level 0 and stars directly orbiting it are level 1
            var parentSystemLevel = Body.Level; 
            
            // Use an exponential decay formula to reduce the size of all ObjectOrbit space 
            // commensurate with the body's parent hierarchal level
            // Level 0 = 1/(10^0) = 1.0 (100% of base)
            // Level 1 = 1/(10^1) = 0.1 (10% of base)
            // Level 2 = 1/(10^2) = 0.01 (1% of base)
            // Level 3 = 1/(10^3) = 0.001 (0.1% of base)
            var radiusScaler = 1.0 / Math.Pow(10, parentSystemLevel);
            // Example: level 0 gives a gap of 0.1, and level 2 gives 0.001.
            var minDistance = 0.1 * radiusScaler;

            // Children sort by distance, then by period, then by name. Non-finite values sort
            // last, so those children get the outermost orbits.
            var childOrder = Children.OrderBy(c => FiniteLayoutSortValue(c.layoutDistance))
                .ThenBy(c => FiniteLayoutSortValue(c.CelestialBody.OrbitalPeriod))
                .ThenBy(c => c.Body.Name)
                .ToList();
            
            // True in scaled layouts when this body is a star other than the main star, or has a
            // star child. In that case the starting radius is divided by the scale, and star
            // children start from that reduced value.
            var centerChildrenOffChildren = radiusScale > DefaultRadiusScale
                && (Body.IsStar && !Body.IsMainStar || childOrder.Any(child => child.Body.IsStar));

            //Init constants
            var maxRingRadius = CalculateMaxRingRadius();
            // The starting envelope is the ring radius or the body radius, plus the level gap; a
            // barycenter (radius 0) starts at 0. Example: radius 0.3 with no rings at level 0
            // gives 0.4.
            var totalRadius = Radius == 0
                ? 0
                : (maxRingRadius > 0 ? maxRingRadius : Radius) + minDistance;
            var hasCreatedChildOrbit = false;

            if ( childOrder != null && childOrder.Any() )
            {
                // The real distance is divided by 10000 and then multiplied by 1/(level + 1)³ to
                // give a minimum spacing. Example: level 0 uses 1, level 1 uses 1/8 and level 2
                // uses 1/27.
                var divisor = 10000.0;

                var minDivisor = 1.0 / Math.Pow(parentSystemLevel + 1, 3);

                var childOrder2 = order + 1;
                
                // Go through the planets.
                foreach ( var planet in childOrder )
                {
                    // Set the radius
                    var planetRadius = planet.CalculatePresentationRadius();
                    planet.Radius = (float)planetRadius;

                    // From radius mesh, create children mesh and set their positions.
                    var localLayoutEnvelope = planet.CreateMesh( graphicsProvider, childOrder2, nowUtc ) + minDistance;

                    if ( Parent == null )
                        childOrder2++;

                    var globalDistance = planet.layoutDistance;
                    var hasTargetBaseline = radiusScale > DefaultRadiusScale && planet.hasBaselineDisplayDistance;
                    var visualBaselineDistance = planet.baselineDisplayDistance;
                    // Under star-centred spacing, the baseline for planets is also divided by the
                    // scale.
                    if ( hasTargetBaseline && !planet.Body.IsStar && centerChildrenOffChildren )
                        visualBaselineDistance /= radiusScale;

                    // Sets where this child's envelope starts. The first child, and star children
                    // under star-centred spacing, start at the (possibly reduced) starting radius;
                    // other later children start no lower than totalRadius, the previous child's
                    // outer envelope.
                    var parentAssembly = centerChildrenOffChildren ? totalRadius / radiusScale : totalRadius;
                    var childAssembly = centerChildrenOffChildren && planet.Body.IsStar
                        ? parentAssembly
                        : (hasCreatedChildOrbit ? Math.Max( totalRadius, parentAssembly ) : parentAssembly);
                    var positionEnvelope = childAssembly + localLayoutEnvelope;

                    // Scaled layouts keep at least the baseline distance; otherwise spacing follows the real distance.
                    double minCirclingLength;
                    // Example without a baseline: a distance of 50000 at level 0 gives 50000 /
                    // 10000 × 1 = 5, so with a positionEnvelope of 0.8 the orbit is at 5. Closer
                    // bodies fall back to the envelope.
                    if ( hasTargetBaseline )
                        minCirclingLength = Math.Max(visualBaselineDistance, positionEnvelope);
                    else
                    {
                        double divRes = globalDistance / divisor;
                        minCirclingLength = Math.Max(positionEnvelope, divRes * minDivisor);
                    }

                    // Only scale-1 passes record baselines, and scaled passes read them.
                    if ( radiusScale == DefaultRadiusScale )
                    {
                        planet.baselineDisplayDistance = minCirclingLength;
                        planet.hasBaselineDisplayDistance = true;
                    }

                    // Set the circling distances, focal points and the initial position.
                    ConfigureChildOrbit(planet, minCirclingLength, nowUtc);

                    // Envelope from the orbit distance plus focal offset, the rings and the child's own layout.
                    var periapsisDistance = minCirclingLength + Math.Abs( planet.FocalPoint.X );
                    // totalRadius is replaced, not added to, so the next child, which is farther
                    // out, starts outside this child's whole envelope.
                    var childGlobalRadius = periapsisDistance + planet.CalculateMaxRingRadius() + localLayoutEnvelope;
                    planet.LayoutEnvelope = childGlobalRadius;
                    totalRadius = childGlobalRadius;

                    // Create the orbit display object.
                    planet.CreateOrbit( graphicsProvider );

                    // Rings are created after CreateMesh so they use the child's final Radius and
                    // ring caches.
                    planet.CreateRingObjects( graphicsProvider );
                    hasCreatedChildOrbit = true;
                }
            }

            var localEnvelope = totalRadius;
            LayoutEnvelope = localEnvelope;

            return localEnvelope;
        }

        /// <summary>
        /// NaN and infinities sort as double.MaxValue.
        /// </summary>
        private static double FiniteLayoutSortValue( double value ) =>
            double.IsFinite( value ) ? value : double.MaxValue;

        /// <summary>
        /// Returns the length of TotalDistanceVector rotated by the argument of periapsis and the
        /// parent inclination, together with the body's mass.
        /// </summary>
        internal (float RayLength, double BodyMass) CalculateMaxDistance()
        {
            float result = 0;

            for ( var i = 0f; i < 2 * Math.PI; i += (float)( Math.PI / 3 ) )
            {
                var pos = Vector3.TransformCoordinate( TotalDistanceVector, Matrix.RotationYawPitchRoll( (float)CelestialBody.ArgOfPeriapsis, 0, Body.ParentOrbitalInclination ) );
                var distance = pos.Length();
                if ( distance > result )
                    result = distance;
            }

            return ( result, Body.Mass );
        }

        /// <summary>
        /// Depth first, this body before its children. Returns the first match, or null.
        /// </summary>
        public OrreryDrawBody Search( Func<OrreryDrawBody, bool> predicate )
        {
            if ( predicate( this ) )
                return this;

            foreach ( var child in Children )
            {
                var result = child.Search( predicate );
                if ( result != null )
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Angle in units of π, taken from the body's orbital state at the given time.
        /// </summary>
        private double CalcInitialAngle( DateTime nowUtc )
        {
            var state = Body.CalculateOrbitalStateAt(nowUtc);
            return state.EffectiveEccentricAnomaly / Math.PI;
        }

        //Stable
        public double CalculateRadius()
        {
            double radius;

            if ( Body.IsStar )
            {
                if ( CelestialBody.Type == "Compact star" ) // Neutron star, Black Hole, etc
                {
                    // Compact stars scale with solar masses. Example: 1 solar mass gives 0.5 / (1
                    // + e^0.7) ≈ 0.166.
                    radius = 0.5 / ( 1 + Math.Pow( Math.E, -.7 * ( ( CelestialBody.SolarMasses / 50000 ) - 1 ) ) );
                }
                else
                {
                    if ( CelestialBody.SolarRadius < 1 )
                    {
                        // Small stars grow linearly. Example: a solar radius of 0.5 gives 0.5 /
                        // 7.38 + 0.2 ≈ 0.268.
                        radius = (CelestialBody.SolarRadius / 7.38) + 0.2;
                    }
                    else
                    {
                        // Larger stars approach 1. Example: a solar radius of 1 gives 0.5 / (0.5 +
                        // e^−0.01) ≈ 0.336, matching the linear branch near 1.
                        radius = 0.5 / ( 0.5 + Math.Pow( Math.E, -1.0 * ( CelestialBody.SolarRadius / 100 ) ) );
                    }
                }
            }
            else
            {
                //Barycenter is made of white dust
                if ( Body.CelestialBody.IsBarycenter )
                    return 0;

                // Planets approach 0.2 for very large radii. Example: a radius of 6000 gives 0.2 /
                // (1 + e^0.39) ≈ 0.081.
                radius = 0.2 / ( 1 + Math.Pow( Math.E, -1.3 * ( ( CelestialBody.Radius / 5000 ) - 1.5 ) ) );
            }

            return radius;
        }

        /// <summary>
        /// The scaled radius, or the unscaled one when scaling yields NaN, infinity or a negative
        /// value.
        /// </summary>
        private double CalculatePresentationRadius()
        {
            var baseRadius = CalculateRadius();
            var result = baseRadius * radiusScale;
            // Falls back to the unscaled radius when the scaled one is invalid.
            return double.IsNaN( result ) || double.IsInfinity( result ) || result < 0 ? baseRadius : result;
        }

        internal static float SanitizeRadiusScale( float value ) =>
            float.IsNaN( value ) || float.IsInfinity( value ) || value < DefaultRadiusScale ? DefaultRadiusScale : value;

        /// <summary>
        /// Six axis points at ±radius, which Render projects to measure the screen size.
        /// </summary>
        public void UpdateRadius( float radius )
        {
            Mesh.Vertices[0] = new Vector3( -radius, 0, 0 );
            Mesh.Vertices[1] = new Vector3( radius, 0, 0 );
            Mesh.Vertices[2] = new Vector3( 0, -radius, 0 );
            Mesh.Vertices[3] = new Vector3( 0, radius, 0 );
            Mesh.Vertices[4] = new Vector3( 0, 0, -radius );
            Mesh.Vertices[5] = new Vector3( 0, 0, radius );
        }

        /// <summary>
        /// Fills the outline mesh with four cubic Bézier quarters of an ellipse centred on the
        /// origin. Vertices 0, 3, 6 and 9 lie on the ellipse at the axis extremes, and the others
        /// are control points. The focal offset is not applied; the mesh gets only RotationMatrix.
        /// </summary>
        public void UpdateOrbit()
        {
            Vector3 center = Vector3.Zero;

            // calc the bounding points of an ellipse
            float xRadius = DistanceVector.X;
            float zRadius = DistanceVector.Z;

            // Control-point factor for approximating a quarter ellipse with a cubic curve.
            var magicConstant = 0.551915024494;
            float xRadiusControl = (float)( xRadius * magicConstant );
            float zRadiusControl = (float)( zRadius * magicConstant );

            float minX = center.X - xRadius;
            float maxX = center.X + xRadius;

            float minZ = center.Z - zRadius;
            float maxZ = center.Z + zRadius;

            OrbitMesh.Vertices[ 0 ].X = OrbitMesh.Vertices[ 1 ].X = OrbitMesh.Vertices[ 11 ].X = maxX;
            OrbitMesh.Vertices[ 5 ].X = OrbitMesh.Vertices[ 6 ].X = OrbitMesh.Vertices[ 7 ].X = minX;
            OrbitMesh.Vertices[ 2 ].X = OrbitMesh.Vertices[ 10 ].X = center.X + xRadiusControl;
            OrbitMesh.Vertices[ 4 ].X = OrbitMesh.Vertices[ 8 ].X = center.X - xRadiusControl;
            OrbitMesh.Vertices[ 3 ].X = OrbitMesh.Vertices[ 9 ].X = center.X;
            

            OrbitMesh.Vertices[ 2 ].Z = OrbitMesh.Vertices[ 3 ].Z = OrbitMesh.Vertices[ 4 ].Z = minZ;
            OrbitMesh.Vertices[ 8 ].Z = OrbitMesh.Vertices[ 9 ].Z = OrbitMesh.Vertices[10 ].Z = maxZ;
            OrbitMesh.Vertices[ 1 ].Z = OrbitMesh.Vertices[ 5 ].Z =  center.Z - zRadiusControl;
            OrbitMesh.Vertices[ 7 ].Z = OrbitMesh.Vertices[ 11 ].Z = center.Z + zRadiusControl;
            OrbitMesh.Vertices[ 0 ].Z = OrbitMesh.Vertices[ 6 ].Z = center.Z;

            OrbitMesh.Rotation = RotationMatrix;
        }

        /// <summary>
        /// Fills the whole trail pool, sets the local axis extremes, caches the focal-then-rotation
        /// matrix, builds the outline and adds four quadrant outline objects. CreateMesh calls it
        /// once per child in each layout pass.
        /// </summary>
        private void CreateOrbit( IOrreryGraphicsProvider graphicsProvider )
        {
            for ( var i = 0; i < MAXORBITLINESEGMENTS; ++i )
                availableOrbitObjects[i] = new( this, graphicsProvider );

            orbitPoints[0] = new Vector3( DistanceVector.X, 0, 0 );
            orbitPoints[1] = new Vector3( -DistanceVector.X, 0, 0 );
            orbitPoints[2] = new Vector3( 0, 0, DistanceVector.Z );
            orbitPoints[3] = new Vector3( 0, 0, -DistanceVector.Z );

            orbitTransformationMatrix = Matrix.Translation( FocalPoint ) * RotationMatrix;

            UpdateOrbit();

            for ( var i = 0; i < 4; ++i )
            {
                OrbitDrawObjects.Add( new OrreryOrbitObject(this, (OrbitQuadrant)i, graphicsProvider));
            }
        }

        public override string ToString() => $"OrreryDrawBody {Body.Name}";

        /// <summary>
        /// Equality and hashing both go through Body, so two draw bodies wrapping equal bodies
        /// compare equal.
        /// </summary>
        public override int GetHashCode() => Body.GetHashCode();

        public override bool Equals( object obj ) => Equals( obj as OrreryDrawBody );

        public bool Equals( OrreryDrawBody that ) => that != null && that.Body.Equals( Body );

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Runs once, and later calls return at once. It disposes the brushes, the star image, the
        /// subtree and all owned objects, then sets the lists to null, so methods that iterate them
        /// without a null check, such as Update, Render and Search, cannot be used afterwards.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( hasDisposed )
                return;
            
            hasDisposed = true;

            BaseBrush?.Dispose();
            BaseBrush = null;
            DayBrush?.Dispose();
            DayBrush = null;
            NightBrush?.Dispose();
            NightBrush = null;
            if (StarImage != null)
            {
                StarImage.Dispose();
                StarImage = null;
            }

            foreach (var child in Children)
                child.Dispose();
            foreach (var child in AdditionalDrawObjects)
                child.Dispose();
            foreach ( var ringObj in RingDrawObjects )
                ringObj.Dispose();
            foreach ( var orbitObj in OrbitDrawObjects )
                orbitObj.Dispose();
            for ( var i = 0; i < availableOrbitObjects.Length; ++i )
            {
                availableOrbitObjects[i]?.Dispose();
                availableOrbitObjects[i] = null;
            }
            orbitDrawObjectCount = 0;

            Children = null;
            AdditionalDrawObjects = null;
            RingDrawObjects = null;
            OrbitDrawObjects = null;
        }

        /// <summary>
        /// Orders draw objects back to front. Sort computes a key for each object (squared distance
        /// or projected depth) together with its list index and heap-sorts them; the index
        /// tie-break makes the result stable even though heap sort itself is not. Compare serves
        /// IComparer callers, using CameraPosition and the indices recorded by PrepareStableOrder.
        /// </summary>
        internal sealed class DrawObjectDistanceComparer : IComparer<IOrreryDrawObject>
        {
            // Heap sort with an explicit stable tie-break on the original position.
            private readonly Dictionary<IOrreryDrawObject, int> stableOrder =
                new( ReferenceEqualityComparer.Instance );
            /// <summary>
            /// Reused between sorts.
            /// </summary>
            private readonly List<DrawObjectSortEntry> sortEntries = [];

            /// <summary>
            /// Read only by Compare; both Sort overloads also set it.
            /// </summary>
            internal Vector3 CameraPosition { get; set; }

            internal void Sort( List<IOrreryDrawObject> drawObjects, Vector3 cameraPosition )
            {
                PrepareStableOrder( drawObjects );
                CameraPosition = cameraPosition;
                sortEntries.Clear();
                for ( var i = 0; i < drawObjects.Count; ++i )
                {
                    var drawObject = drawObjects[ i ];
                    sortEntries.Add( new DrawObjectSortEntry(
                        drawObject,
                        ( cameraPosition - drawObject.Position ).LengthSquared(),
                        i ) );
                }

                SortPreparedEntries( drawObjects );
            }

            internal void Sort( List<IOrreryDrawObject> drawObjects, Camera camera )
            {
                if ( camera is null )
                    throw new ArgumentNullException( nameof( camera ) );

                PrepareStableOrder( drawObjects );
                CameraPosition = camera.Position;
                sortEntries.Clear();
                for ( var i = 0; i < drawObjects.Count; ++i )
                {
                    var drawObject = drawObjects[i];
                    // The key is the projected depth, and a larger depth sorts first.
                    sortEntries.Add(new DrawObjectSortEntry(
                        drawObject,
                        camera.RenderWithZ(drawObject.Position).Item2,
                        i));
                }

                SortPreparedEntries( drawObjects );
            }

            private void SortPreparedEntries( List<IOrreryDrawObject> drawObjects )
            {
                // Builds a heap from the last parent down, then repeatedly moves the root to the
                // end. The heap's top is the entry that belongs last, the nearest one, so the
                // array ends up farthest first.
                for ( var index = sortEntries.Count / 2 - 1; index >= 0; --index )
                    SiftDown( sortEntries, index, sortEntries.Count );
                for ( var end = sortEntries.Count - 1; end > 0; --end )
                {
                    ( sortEntries[ 0 ], sortEntries[ end ] ) = ( sortEntries[ end ], sortEntries[ 0 ] );
                    SiftDown( sortEntries, 0, end );
                }
                // Writes the sorted order back into the caller's list.
                for ( var i = 0; i < sortEntries.Count; ++i )
                    drawObjects[ i ] = sortEntries[ i ].DrawObject;
            }

            /// <summary>
            /// Records each object's list index by reference. If an object appears twice, the later
            /// index is kept.
            /// </summary>
            internal void PrepareStableOrder( IReadOnlyList<IOrreryDrawObject> drawObjects )
            {
                stableOrder.Clear();
                for ( var i = 0; i < drawObjects.Count; ++i )
                    stableOrder[ drawObjects[ i ] ] = i;
            }

            /// <summary>
            /// A farther object compares lower, so it sorts first; equal distances fall back to the
            /// recorded index.
            /// </summary>
            public int Compare( IOrreryDrawObject left, IOrreryDrawObject right )
            {
                var result = ( CameraPosition - left.Position ).LengthSquared();
                var result2 = ( CameraPosition - right.Position ).LengthSquared();
                var distanceComparison = result2.CompareTo( result );
                if ( distanceComparison != 0 )
                    return distanceComparison;

                return GetStableOrder( left ).CompareTo( GetStableOrder( right ) );
            }

            /// <summary>
            /// Objects that PrepareStableOrder did not record sort after all recorded ones at equal
            /// distance.
            /// </summary>
            private int GetStableOrder( IOrreryDrawObject drawObject ) =>
                stableOrder.TryGetValue( drawObject, out var order ) ? order : int.MaxValue;

            /// <summary>
            /// Same rule as the public Compare, applied to the precomputed keys.
            /// </summary>
            private static int Compare( DrawObjectSortEntry left, DrawObjectSortEntry right )
            {
                var distanceComparison = right.DistanceSquared.CompareTo( left.DistanceSquared );
                return distanceComparison != 0
                    ? distanceComparison
                    : left.StableOrder.CompareTo( right.StableOrder );
            }

            /// <summary>
            /// Max-heap sift-down over entries [start, length): the root swaps with its larger
            /// child until neither child is larger.
            /// </summary>
            private static void SiftDown( List<DrawObjectSortEntry> entries, int start, int length )
            {
                var root = start;
                while ( true )
                {
                    var child = root * 2 + 1;
                    if ( child >= length )
                        return;
                    if ( child + 1 < length && Compare( entries[ child ], entries[ child + 1 ] ) < 0 )
                        ++child;
                    if ( Compare( entries[ root ], entries[ child ] ) >= 0 )
                        return;

                    ( entries[ root ], entries[ child ] ) = ( entries[ child ], entries[ root ] );
                    root = child;
                }
            }

            /// <summary>
            /// One object with its sort key and list index. The key is the squared distance or the
            /// projected depth, depending on which Sort overload built it.
            /// </summary>
            private readonly struct DrawObjectSortEntry
            {
                internal DrawObjectSortEntry( IOrreryDrawObject drawObject, float distanceSquared,
                    int stableOrder )
                {
                    DrawObject = drawObject;
                    DistanceSquared = distanceSquared;
                    StableOrder = stableOrder;
                }

                internal IOrreryDrawObject DrawObject { get; }
                internal float DistanceSquared { get; }
                internal int StableOrder { get; }
            }
        }
    }
}
