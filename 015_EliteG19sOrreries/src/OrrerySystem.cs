/*
 * Builds and maintains a tree model of one star system from its list of raw Body records, and
 * keeps that tree consistent as bodies are added or changed later. Construction picks a root (the
 * main star, or a barycentre above it) and places every other body under a parent. Parents come
 * from declared parent references, from name patterns matched by two per-system regexes, or from a
 * gravitational-influence heuristic. Lopsided binary barycentres are then collapsed and orbital
 * periods computed. Identity indexes map raw bodies and model nodes by Id64, BodyId and trimmed
 * name, and a lookup returns null rather than guess when a key is ambiguous. Mutations run under
 * the write lock and end in CompleteUpdate, which repairs topology, rebuilds indexes, recalculates
 * periods and bumps ModelUpdateVersion; Read callbacks run under the read lock.
 */
using System.Text.RegularExpressions;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using Body = EDDBInfo.Models.Spansh.Body;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;
using Station = EDDBInfo.Models.Spansh.Station;

namespace EliteG19s.Orreries;

public class OrrerySystem
{
    /// <summary>
    /// Incremented once by each CompleteUpdate that recorded an added, updated or reparented body,
    /// and handed out in every OrreryUpdateResult, so a caller can compare two results to tell
    /// whether the model changed in between.
    /// </summary>
    private long modelUpdateVersion;
    /// <summary>
    /// A two-child barycentre is collapsed only when the heavier child is at least this many times
    /// the mass of the lighter one: masses 250 and 2 give a ratio of 125 and collapse, while 150
    /// and 2 give 75 and the barycentre stays.
    /// </summary>
    private const double FlattenMassRatioThreshold = 100d;

    public OrreryBody RootBody { get; private set; }
    public OrreryBody MainStar { get; private set; }
    public StarSystem StarSystem { get; private set; }
    /// <summary>
    /// Reads the snapshot the constructor refreshed on the StarSystem; for a null system it yields
    /// an empty array, so callers never receive null.
    /// </summary>
    public IReadOnlyList<Station> StationTopologySnapshot => StarSystem?.StationTopologySnapshot ?? Array.Empty<Station>();
    public long ModelUpdateVersion => modelUpdateVersion;

    /// <summary>
    /// Runs the callback under the shared read lock so it sees the tree only between mutations. The
    /// lock is created with NoRecursion, so calling Read or any mutating method from inside the
    /// callback throws LockRecursionException rather than deadlocking.
    /// </summary>
    public void Read(Action<OrrerySystem> reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        synchronization.EnterReadLock();
        try
        {
            reader(this);
        }
        finally
        {
            synchronization.ExitReadLock();
        }
    }

    /// <summary>
    /// Same contract as the void overload, but returns the callback's result; a null callback
    /// throws before the lock is taken, so nothing has to be released.
    /// </summary>
    public TResult Read<TResult>(Func<OrrerySystem, TResult> reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        synchronization.EnterReadLock();
        try
        {
            return reader(this);
        }
        finally
        {
            synchronization.ExitReadLock();
        }
    }

    /// <summary>
    /// A named root counts as data when it has a subtype, any children, or Type "Star". An unnamed
    /// root, such as the dummy root of EMPTY, counts only when at least one child has a name, so
    /// EMPTY with no children reports false.
    /// </summary>
    public bool IsDataAvailable
    {
        get
        {
            if (RootBody == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(RootBody.Name))
            {
                return !string.IsNullOrEmpty(RootBody.CelestialBody?.SubType)
                       || RootBody.Children.Any()
                       || RootBody.CelestialBody?.Type == "Star";
            }

            return RootBody.Children.Any(c => !string.IsNullOrEmpty(c.Name));
        }
    }

    /// <summary>
    /// Both regexes are built from the escaped system name in the constructor and stay null for a
    /// null system, so the name-parsing helpers further down would throw if used on EMPTY.
    /// </summary>
    internal Regex PlanetRegex { get; private set; }
    internal Regex StarRegex { get; private set; }
    /// <summary>
    /// Holds the root source body's axial tilt, captured just before that body's own AxialTilt is
    /// set to zero, so the tilt lives on the system rather than on the root.
    /// </summary>
    public double MainAxisTilt { get; private set; }
    public OrreryModelIdentity ModelIdentity { get; private set; } = OrreryModelIdentity.Empty;
    /// <summary>
    /// Raw indexes cover only non-synthetic entries of StarSystem.Bodies; synthetic ones go into
    /// indexedSyntheticBodies and are searched linearly. The sets use reference equality, so two
    /// distinct Body objects with equal contents stay separate, and each key maps to a list so a
    /// lookup can notice that a key is shared and refuse to choose.
    /// </summary>
    private readonly HashSet<Body> indexedRawBodies = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<long, List<Body>> rawBodiesById64 = new();
    private readonly Dictionary<int, List<Body>> rawBodiesByBodyId = new();
    private readonly Dictionary<string, List<Body>> rawBodiesByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Body> indexedSyntheticBodies = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Maps a source Body reference to the non-synthetic model node built from it;
    /// AddModelBodyIndexes overwrites the entry when the same source is indexed again.
    /// </summary>
    private readonly Dictionary<Body, OrreryBody> orreryBodiesBySource = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Model-side indexes keyed like the raw ones, but filled from non-synthetic nodes reachable
    /// from RootBody, so they describe the current tree rather than the body list.
    /// </summary>
    private readonly Dictionary<long, List<OrreryBody>> modelBodiesById64 = new();
    private readonly Dictionary<int, List<OrreryBody>> modelBodiesByBodyId = new();
    private readonly Dictionary<string, List<OrreryBody>> modelBodiesByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bodies that became the primary of a collapsed barycentre. TryFlattenBarycenter refuses any
    /// pair containing one of them, so a promoted body is not folded into a further pair. The set
    /// is cleared only by PostProcessBinaryPairs and persists across later updates.
    /// </summary>
    private readonly HashSet<OrreryBody> collapsedBarycentrePrimaries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Guards the whole object: Read takes the read side and ExecuteMutation the write side; no
    /// recursion is allowed in either direction.
    /// </summary>
    private readonly ReaderWriterLockSlim synchronization = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Cache for FindMainStarIndex; -1 means not yet computed. Nothing resets it, so the first
    /// computed value is kept for the life of the instance.
    /// </summary>
    private int mainStarIndex = -1;

    /// <summary>
    /// Root source for a system-less instance; it is shared by every such instance and is not
    /// marked synthetic here.
    /// </summary>
    private static readonly Body DummyBody = new()
    {
        Name = string.Empty,
        SolarRadius = 1,
        OrbitalPeriod = 1,
        Type = "Star",
        MainStar = true
    };

    /// <summary>
    /// Built with a null system: it has only the dummy root, null regexes and a null MainStar,
    /// because MainStar is assigned only when a system is given.
    /// </summary>
    public static readonly OrrerySystem EMPTY = new(null);

    /// <summary>
    /// The order of calls matters: FindMainStar sets RootBody, which FindBodies and the regexes
    /// rely on; flattening reshapes the tree, so periods are computed only afterwards; the identity
    /// indexes are built last so they see the final tree.
    /// </summary>
    public OrrerySystem(StarSystem system)
    {
        StarSystem = system;
        StarSystem?.RefreshStationTopologySnapshot();
        if (system == null)
        {
            RootBody = new OrreryBody(DummyBody, 0, null, this, true);
        }
        else
        {
            // Escaping makes characters such as "+" or "(" in a system name match literally inside
            // both patterns.
            var escapedName = Regex.Escape(StarSystem.Name ?? string.Empty);
            // Groups capture the system name, optional star letters, a required number, optional
            // lowercase letters and two optional trailing codes. For a system "Alpha", "Alpha A 3
            // b" gives "Alpha", "A ", "3 ", "b". Because of IgnoreCase the letter classes match
            // either case.
            PlanetRegex = new Regex(
                "^(" + escapedName + ")\\s+([A-Z]+\\s*)?([0-9]+\\s*)([a-z]+\\s*)?([0-9a-z]+\\s*)?([0-9a-z]+\\s*)?$",
                RegexOptions.IgnoreCase);
            // Matches the bare system name or the name plus letters only, such as "Alpha" or
            // "Alpha AB"; group 3 holds the letters. Any digit makes it fail, so no name matches
            // both this and PlanetRegex.
            StarRegex = new Regex("^(" + escapedName + ")(\\s+([A-Z]+\\s*))?$", RegexOptions.IgnoreCase);

            FindMainStar(system);
            FindBodies();
            PostProcessBinaryPairs();
            RecalculateOrbitalPeriods(RootBody);

            // Falls back to the root itself when no node reports IsMainStar.
            MainStar = RootBody.Search(b => b.IsMainStar) ?? RootBody;
        }

        // Runs for a null system too, in which case only the dummy root ends up indexed.
        BuildIdentityIndexes();
        ModelIdentity = OrreryModelIdentity.Capture(StarSystem);
    }

    /// <summary>
    /// Pre-order: each parent's period is computed before its children's, so a child's calculation
    /// sees its parent's updated value.
    /// </summary>
    private void RecalculateOrbitalPeriods(OrreryBody body)
    {
        body.CalculateOrbitalPeriod();
        body.Children.ForEach(b => RecalculateOrbitalPeriods(b));
    }

    /// <summary>
    /// Clears the collapse record first, so a fresh build never inherits primaries from an earlier
    /// tree, then collapses bottom-up and finally lifts the main star to the root if a barycentre
    /// is still on top.
    /// </summary>
    private void PostProcessBinaryPairs()
    {
        collapsedBarycentrePrimaries.Clear();
        FlattenBarycenters(RootBody, collapsedBarycentrePrimaries);
        PromoteMainStar();
    }

    /// <summary>
    /// Post-order, so inner pairs collapse before their enclosing barycentre is tested. Children
    /// are copied with ToList because a collapse replaces an entry in the parent's Children while
    /// the loop runs.
    /// </summary>
    private void FlattenBarycenters(OrreryBody body, HashSet<OrreryBody> collapsedBarycentres)
    {
        foreach (var child in body.Children.ToList())
        {
            FlattenBarycenters(child, collapsedBarycentres);
        }

        TryFlattenBarycenter(body, collapsedBarycentres);
    }

    /// <summary>
    /// Collapses a barycentre with exactly two non-barycentre children of the same kind (both stars
    /// or both non-stars) and a mass ratio at or above the threshold: the heavier child takes the
    /// barycentre's place and the lighter one orbits it. Any barycentre that is not collapsed gets
    /// its canonical name instead. Returns true only when the tree changed shape; the optional
    /// lists collect what callers must re-index and recalculate.
    /// </summary>
    private bool TryFlattenBarycenter(
        OrreryBody body,
        HashSet<OrreryBody> collapsedBarycentres,
        List<Body> reparentedBodies = null,
        List<OrreryBody> affectedBodies = null)
    {
        if (body == null || !body.IsBarycenter)
        {
            return false;
        }

        // A child already used as a collapse primary blocks the pair, as does a mixed
        // star/non-star pair.
        if (body.Children.Count != 2
            || body.Children[0].IsBarycenter
            || body.Children[1].IsBarycenter
            || collapsedBarycentres.Contains(body.Children[0])
            || collapsedBarycentres.Contains(body.Children[1])
            || body.Children[0].IsStar != body.Children[1].IsStar)
        {
            RenameBarycenter(body, affectedBodies);
            return false;
        }

        var lightestMass = Math.Min(GetMass(body.Children[0]), GetMass(body.Children[1]));
        var heaviestMass = Math.Max(GetMass(body.Children[0]), GetMass(body.Children[1]));
        // A zero or negative lighter mass is rejected before dividing, so the ratio is never
        // infinite or negative.
        if (lightestMass <= 0 || heaviestMass / lightestMass < FlattenMassRatioThreshold)
        {
            RenameBarycenter(body, affectedBodies);
            return false;
        }

        var first = body.Children[0];
        var second = body.Children[1];
        // The main star always wins the heavier role; otherwise greater mass wins, and on equal
        // mass the first child wins when its Distance is not larger than the second's.
        var heavier = first.IsMainStar
            || (!second.IsMainStar
                && (GetMass(first) > GetMass(second)
                    || GetMass(first) == GetMass(second)
                    && first.CelestialBody.Distance <= second.CelestialBody.Distance))
            ? first
            : second;
        var lighter = heavier == first ? second : first;

        var parent = body.Parent;
        var barycentreDistance = heavier.CelestialBody.Distance;
        var lighterDistance = lighter.CelestialBody.Distance;

        // The heavier body inherits the barycentre's distance, and the lighter body's distance
        // becomes the sum of both offsets, now measured from the heavier one. Example: barycentre
        // at 100, heavier offset 2, lighter offset 30 gives heavier 100 and lighter 32.
        heavier.CelestialBody.Distance = body.CelestialBody.Distance;
        lighter.CelestialBody.Distance = barycentreDistance + lighterDistance;
        // The heavier body's given period described its orbit around the barycentre, so it is
        // marked as not given and will be recalculated for its new orbit.
        heavier.CelestialBody.OrbitalPeriodIsGiven = false;

        body.Children.Clear();
        heavier.Children.Add(lighter);
        lighter.Parent = heavier;
        heavier.Parent = parent;
        // Clearing the parent link detaches the barycentre, so IsInCurrentTree later reports false
        // for it and RepairAffectedTopology skips it.
        body.Parent = null;

        if (parent != null)
        {
            // Replacing the same slot keeps sibling order; the append is a fallback for when the
            // parent no longer lists the barycentre.
            var index = IndexOfReference(parent.Children, body);
            if (index >= 0)
            {
                parent.Children[index] = heavier;
            }
            else
            {
                parent.Children.Add(heavier);
            }
        }
        else
        {
            // A collapsed root barycentre makes the heavier body the new root.
            RootBody = heavier;
        }

        AddAffectedBody(affectedBodies, parent);
        AddAffectedBody(affectedBodies, heavier);
        AddAffectedBody(affectedBodies, lighter);
        AddReparentedBody(reparentedBodies, heavier.SourceBody);
        AddReparentedBody(reparentedBodies, lighter.SourceBody);
        collapsedBarycentres.Add(heavier);
        return true;
    }

    /// <summary>
    /// Gives a barycentre with a BodyId the name "Barycenter N", which IsStandardizedName
    /// recognises by its prefix. It is only recorded as affected when the name actually changes, so
    /// repeated passes add no work; a barycentre without a BodyId keeps its name.
    /// </summary>
    private void RenameBarycenter(OrreryBody body, List<OrreryBody> affectedBodies)
    {
        if (body.BodyId == null)
        {
            return;
        }

        var expectedName = $"Barycenter {body.BodyId.Value}";
        if (!string.Equals(body.Name, expectedName, StringComparison.Ordinal))
        {
            body.Name = expectedName;
            AddAffectedBody(affectedBodies, body);
        }
    }

    /// <summary>
    /// Solar masses are scaled by 332946 onto the EarthMasses scale before adding, the same
    /// combination used by every mass comparison in this class.
    /// </summary>
    private static double GetMass(OrreryBody body)
    {
        return body.CelestialBody.SolarMasses * 332946 + body.CelestialBody.EarthMasses;
    }

    /// <summary>
    /// When the root is a barycentre containing the main star, every body hanging off the path
    /// between them is moved under the main star, which then becomes the root. Example: root B1
    /// holds B2 and planet P, and B2 holds main star S and star T; T and then P move under S, and S
    /// becomes root.
    /// </summary>
    private void PromoteMainStar(
        List<Body> reparentedBodies = null,
        List<OrreryBody> affectedBodies = null)
    {
        if (!RootBody.IsBarycenter)
        {
            return;
        }

        var mainStar = RootBody.Search(b => b.IsMainStar);
        if (mainStar == null)
        {
            return;
        }

        var ancestors = new List<OrreryBody>();
        // Builds the path from the main star up to the root; index 0 is the main star itself.
        for (OrreryBody candidate = mainStar; candidate != null; candidate = candidate.Parent)
        {
            ancestors.Add(candidate);
        }

        for (var i = 1; i < ancestors.Count; i++)
        {
            var ancestor = ancestors[i];
            var oldChild = ancestors[i - 1];
            // Each ancestor keeps only the child leading down to the main star; the copy allows
            // removal while iterating.
            foreach (var child in ancestor.Children.ToList())
            {
                if (child == oldChild)
                {
                    continue;
                }

                RemoveChild(ancestor, child);
                mainStar.Children.Add(child);
                child.Parent = mainStar;
                AddReparentedBody(reparentedBodies, child.SourceBody);
                AddAffectedBody(affectedBodies, ancestor);
                AddAffectedBody(affectedBodies, mainStar);
                AddAffectedBody(affectedBodies, child);
            }
        }

        // The old root is recorded as affected so its derived state is invalidated even though it
        // is no longer reachable.
        var root = mainStar.Parent;
        mainStar.Parent = null;
        RootBody = mainStar;
        AddReparentedBody(reparentedBodies, mainStar.SourceBody);
        AddAffectedBody(affectedBodies, root);
        AddAffectedBody(affectedBodies, mainStar);
    }

    /// <summary>
    /// Chooses the body with BodyId 0, else one flagged MainStar, else the best star from
    /// FindMainBody. If the choice declares parents, the root becomes the last ancestor in that
    /// chain, found or created, and all DistanceToArrival values are shifted so they are measured
    /// from that ancestor. The chosen body's tilt moves to MainAxisTilt before the root node is
    /// built.
    /// </summary>
    private void FindMainStar(StarSystem system)
    {
        var mainBody = system.Bodies.FirstOrDefault(b => b.BodyId == 0)
                       ?? system.Bodies.FirstOrDefault(b => b.MainStar == true)
                       ?? FindMainBody(system);

        // With no star candidate at all, a synthetic star named after the system becomes the root,
        // so the tree always has a root; being synthetic keeps it out of the raw and model
        // indexes.
        if (mainBody == null)
        {
            var dummyStar = new Body
            {
                Name = system.Name,
                SolarRadius = 1,
                OrbitalPeriod = 1,
                Type = "Star",
                MainStar = true
            };
            OrrerySourceBodyMetadata.MarkSynthetic(dummyStar);
            RootBody = new OrreryBody(dummyStar, 0, null, this, true);
            return;
        }

        if (mainBody.Parents != null && mainBody.Parents.Any())
        {
            Body ancestor = null;
            var ancestorRefs = mainBody.Parents.ToArray();
            // Every parent reference is resolved in turn and each overwrites ancestor, so the
            // outermost reference decides the root.
            for (var i = 0; i < ancestorRefs.Length; i++)
            {
                var ancestorRef = ancestorRefs[i];
                ancestor = system.Bodies.FirstOrDefault(b => b.BodyId == ancestorRef.BodyId);
                // A barycentre reference with no matching body is created from this reference and
                // all outer ones, so it gets its own parent chain.
                if (ancestor == null && ancestorRef.Null > 0)
                {
                    ancestor = CreateBarycenter(system, ancestorRefs.Skip(i));
                }
                else if (ancestor == null && ancestorRef.Null == 0)
                {
                    // A normalized system can make the main star itself a child
                    // of root body 0; preserve that shared root for its siblings.
                    ancestor = new Body
                    {
                        BodyId = 0,
                        Name = "(Barycentre) " + system.Name,
                        Type = "Null",
                        System = system,
                        DistanceToArrival = 0,
                        Parents = []
                    };
                    OrrerySourceBodyMetadata.MarkSynthetic(ancestor);
                    system.Bodies.Add(ancestor);
                }
            }

            if (ancestor != null)
            {
                // The main star's semi-major axis is scaled by 499.004, the factor this class uses
                // throughout to turn an axis into a DistanceToArrival.
                var mainDistance = mainBody.SemiMajorAxis.GetValueOrDefault() * 499.004;

                // The main star moves to that distance, bodies referencing it as a parent move out
                // by it, and every other body moves in by it. Example: with 49.9, a moon of the
                // main star at 500 becomes 549.9, another body at 500 becomes 450.1, and a null
                // distance stays null.
                foreach (var body in system.Bodies)
                {
                    if (body == mainBody)
                    {
                        body.DistanceToArrival = mainDistance;
                    }
                    else if (body.Parents != null && body.Parents.Any(p => p.BodyId == mainBody.BodyId))
                    {
                        body.DistanceToArrival += mainDistance;
                    }
                    else
                    {
                        body.DistanceToArrival -= mainDistance;
                    }
                }

                // The root is the resolved ancestor rather than the star, so the main star and its
                // siblings are placed beneath it by FindBodies.
                mainBody = ancestor;
            }
        }

        MainAxisTilt = mainBody.AxialTilt ?? 0;
        mainBody.AxialTilt = 0;
        RootBody = new OrreryBody(mainBody, 0, null, this);
    }

    /// <summary>
    /// Finds or creates the barycentre whose BodyId is the first reference's Null value and gives
    /// it the remaining references as its own parents; it is marked synthetic even when an existing
    /// body is reused. Its mass is the summed mass of the bodies whose first parent it is, and its
    /// distance the average of their known distances (null when none is known). With a parent and
    /// at least two children it is also given a position between its neighbouring siblings.
    /// </summary>
    private Body CreateBarycenter(StarSystem system, IEnumerable<Parent> parents)
    {
        if (parents == null)
        {
            return null;
        }

        // The sequence must be non-empty, since First throws otherwise; a non-positive id yields
        // null and creates nothing.
        var bodyId = parents.First().Null;
        if (bodyId <= 0)
        {
            return null;
        }

        var newBarycentre = system.Bodies?.FirstOrDefault(body => body.BodyId == bodyId)
                            ?? new Body
                            {
                                BodyId = bodyId,
                                Name = $"(Missing) Barycentre {bodyId}",
                                System = system,
                                Type = "Barycentre"
                            };
        // Added only once, so repeated calls for the same id do not duplicate it in the body list.
        if (!system.Bodies.Contains(newBarycentre))
        {
            system.Bodies.Add(newBarycentre);
        }

        newBarycentre.Name ??= $"(Missing) Barycentre {bodyId}";
        newBarycentre.Parents = parents.Skip(1).ToList();
        newBarycentre.System = system;
        newBarycentre.Type ??= "Barycentre";
        OrrerySourceBodyMetadata.MarkSynthetic(newBarycentre);

        // The children query runs over the instance's StarSystem and is deferred, so it is
        // re-evaluated by every Sum, Average and Count below.
        var children = StarSystem.Bodies.Where(b =>
            b.Parents?.FirstOrDefault()?.Null == bodyId);
        newBarycentre.EarthMasses = children.Sum(t =>
            t.SolarMasses.GetValueOrDefault() * 332946 + t.EarthMasses.GetValueOrDefault());
        newBarycentre.OrbitalPeriod = 0;
        newBarycentre.DistanceToArrival = children.Average(t => t.DistanceToArrival);

        // -1 marks a barycentre with no outer parent; such a barycentre is not positioned.
        var parentId = newBarycentre.Parents.Any() ? newBarycentre.Parents.First().BodyId : -1;
        if (parentId >= 0 && children.Count() >= 2)
        {
            // Children are ordered by name and the first and last are taken; their trailing codes
            // are stepped outward to name the neighbours just before and after the pair. Example:
            // "Alpha 3" and "Alpha 4" give "Alpha 2" and "Alpha 5"; letter codes "b" and "c" give
            // "a" and "d".
            var siblings = children.OrderBy(t => t.Name).ToArray();
            var previousSibling = siblings.First();
            var nextSibling = siblings.Last();
            var previousParts = FindPlanetNameParts(previousSibling.Name) ?? FindStarNameParts(previousSibling.Name);
            var nextParts = FindPlanetNameParts(nextSibling.Name) ?? FindStarNameParts(nextSibling.Name);

            if (previousParts != null && nextParts != null && !previousParts.Equals(nextParts))
            {
                var previousCode = previousParts.Last();
                var nextCode = nextParts.Last();
                var previousTwinCode = int.TryParse(previousCode, out var previousNumber)
                    ? (previousNumber - 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : ((char)(previousCode.Last() - 1)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var nextTwinCode = int.TryParse(nextCode, out var nextNumber)
                    ? (nextNumber + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : ((char)(nextCode.Last() + 1)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var prevTwinName = ConstructName(previousParts
                    .Take(previousParts.Count - 1)
                    .Append(previousTwinCode));
                var nextTwinName = ConstructName(nextParts
                    .Take(nextParts.Count - 1)
                    .Append(nextTwinCode));
                // Neighbours must share the barycentre's first parent; the name match ignores
                // case.
                var siblingsAtParent = system.Bodies.Where(b =>
                    b.Parents is {Count: > 0}
                    && b.Parents.First().BodyId == parentId);
                var prevTwin = siblingsAtParent.FirstOrDefault(b =>
                    b.Name.Equals(prevTwinName, StringComparison.OrdinalIgnoreCase));
                var nextTwin = siblingsAtParent.FirstOrDefault(b =>
                    b.Name.Equals(nextTwinName, StringComparison.OrdinalIgnoreCase));
                var prevTwinAxis = prevTwin?.SemiMajorAxis;
                var nextTwinAxis = nextTwin?.SemiMajorAxis;
                var prevTwinDistance = prevTwin?.DistanceToArrival;
                var nextTwinDistance = nextTwin?.DistanceToArrival;

                // The barycentre's share of the gap between the neighbours' distances is used to
                // interpolate. Example: neighbours at 100 and 300, barycentre at 150, give 0.25;
                // axes 0.2 and 0.6 then give 0.3. Without both axes the distance itself is
                // interpolated instead.
                if (prevTwinDistance != null && nextTwinDistance != null)
                {
                    var separation = Math.Abs(prevTwinDistance.Value - nextTwinDistance.Value);
                    var proportion = newBarycentre.DistanceToArrival == null
                        ? 0.5
                        : Math.Abs(newBarycentre.DistanceToArrival.Value - prevTwinDistance.Value) / separation;
                    if (prevTwinAxis != null && nextTwinAxis != null)
                    {
                        newBarycentre.SemiMajorAxis = Math.Abs(nextTwinAxis.Value - prevTwinAxis.Value)
                                                      * proportion + prevTwinAxis.Value;
                    }
                    else
                    {
                        newBarycentre.DistanceToArrival = Math.Abs(nextTwinDistance.Value - prevTwinDistance.Value)
                                                          * proportion + prevTwinDistance.Value;
                    }
                }
            }

            // No interpolated axis: the distance becomes the average known child distance, or 1000
            // when none is known, and the axis is derived from it, about 2.004 for 1000.
            if (newBarycentre.SemiMajorAxis == null)
            {
                newBarycentre.DistanceToArrival =
                    children.Where(t => t.DistanceToArrival != null).Average(t => t.DistanceToArrival) ?? 1000;
                newBarycentre.SemiMajorAxis = newBarycentre.DistanceToArrival / 499.004;
            }
        }

        return newBarycentre;
    }

    /// <summary>
    /// Stars are ordered by distance with unknown distances last. A single star wins outright;
    /// otherwise a single star at distance 0, then a single star named exactly like the system or
    /// the system plus " A", and finally the alphabetically first star. The query is deferred and
    /// re-evaluated at each test.
    /// </summary>
    private static Body FindMainBody(StarSystem system)
    {
        var possibleStars = system.Bodies.Where(b => b.IsStar).OrderBy(b => b.DistanceToArrival ?? double.MaxValue);

        if (!possibleStars.Any())
        {
            return null;
        }

        if (possibleStars.Count() == 1)
        {
            return possibleStars.Single();
        }

        var stars = possibleStars.Where(s => s.DistanceToArrival.HasValue && s.DistanceToArrival.Value == 0);

        if (stars.Count() == 1)
        {
            return stars.Single();
        }

        var systemName = system.Name;
        stars = possibleStars.Where(s => s.Name == systemName || s.Name == systemName + " A");

        if (stars.Count() == 1)
        {
            return stars.Single();
        }

        return possibleStars.OrderBy(s => s.Name).First();
    }

    /// <summary>
    /// An object already held in either raw set is returned as is; anything else is matched by its
    /// identity fields, so an updated copy of a known body resolves to the indexed original.
    /// </summary>
    public Body FindRawBody(Body body)
    {
        return body == null
            ? null
            : indexedRawBodies.Contains(body) || indexedSyntheticBodies.Contains(body)
                ? body
                : FindRawBody(body.Id64, body.BodyId, body.Name);
    }

    /// <summary>
    /// Tries Id64, then BodyId, then name. A positive Id64 that is present decides on its own:
    /// unique gives the body, shared gives null with no fallback. For a non-zero BodyId, candidates
    /// whose names are compatible are considered and two or more give null; none compatible falls
    /// through to the name index. Only when no raw key matched are synthetic bodies searched.
    /// </summary>
    public Body FindRawBody(long? bodyId64, int? bodyId, string name)
    {
        if (bodyId64 is > 0 && rawBodiesById64.TryGetValue(bodyId64.Value, out var bodiesById64))
        {
            return bodiesById64.Count == 1 ? bodiesById64[0] : null;
        }

        if (bodyId is not null and not 0 && rawBodiesByBodyId.TryGetValue(bodyId.Value, out var bodiesByBodyId))
        {
            Body compatibleByBodyId = null;
            var normalizedName = NormalizeBodyName(name);
            for (var i = 0; i < bodiesByBodyId.Count; i++)
            {
                var candidate = bodiesByBodyId[i];
                if (!AreBodyNamesCompatible(normalizedName, candidate.Name))
                {
                    continue;
                }

                if (compatibleByBodyId != null)
                {
                    return null;
                }

                compatibleByBodyId = candidate;
            }

            if (compatibleByBodyId != null)
            {
                return compatibleByBodyId;
            }
        }

        var normalizedQueryName = NormalizeBodyName(name);
        if (normalizedQueryName != null && rawBodiesByName.TryGetValue(normalizedQueryName, out var bodiesByName))
        {
            return bodiesByName.Count == 1 ? bodiesByName[0] : null;
        }

        return FindSyntheticRawBody(bodyId64, bodyId, name);
    }

    /// <summary>
    /// Applies the same order and ambiguity rules to synthetic bodies, scanning the set linearly
    /// because synthetic bodies are not keyed.
    /// </summary>
    private Body FindSyntheticRawBody(long? bodyId64, int? bodyId, string name)
    {
        if (bodyId64 is > 0)
        {
            var bodiesById64 = indexedSyntheticBodies.Where(body => body.Id64 == bodyId64.Value).ToList();
            if (bodiesById64.Count > 0)
            {
                return bodiesById64.Count == 1 ? bodiesById64[0] : null;
            }
        }

        if (bodyId is not null and not 0)
        {
            var normalizedName = NormalizeBodyName(name);
            Body compatibleByBodyId = null;
            foreach (var candidate in indexedSyntheticBodies.Where(body => body.BodyId == bodyId.Value))
            {
                if (!AreBodyNamesCompatible(normalizedName, candidate.Name))
                {
                    continue;
                }

                if (compatibleByBodyId != null)
                {
                    return null;
                }

                compatibleByBodyId = candidate;
            }

            if (compatibleByBodyId != null)
            {
                return compatibleByBodyId;
            }
        }

        var normalizedBodyName = NormalizeBodyName(name);
        if (normalizedBodyName == null)
        {
            return null;
        }

        var bodiesByName = indexedSyntheticBodies
            .Where(body => string.Equals(normalizedBodyName, NormalizeBodyName(body.Name),
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        return bodiesByName.Count == 1 ? bodiesByName[0] : null;
    }

    /// <summary>
    /// Tries the direct source reference first, then resolves the body to an indexed raw body.
    /// Non-synthetic sources are looked up in the source map; synthetic ones are searched in the
    /// tree, since synthetic nodes are never in the model indexes.
    /// </summary>
    public OrreryBody FindModelBody(Body body)
    {
        if (body == null)
        {
            return null;
        }

        if (orreryBodiesBySource.TryGetValue(body, out var directMatch))
        {
            return directMatch;
        }

        var source = FindRawBody(body);
        if (source == null)
        {
            return null;
        }

        if (!OrrerySourceBodyMetadata.IsSynthetic(source)
            && orreryBodiesBySource.TryGetValue(source, out var sourceMatch))
        {
            return sourceMatch;
        }

        return FindSyntheticModelBody(source);
    }

    /// <summary>
    /// If a raw body claims any of the keys but the raw lookup returned null, the key is ambiguous
    /// and the method returns null instead of consulting the model indexes. The model indexes are
    /// used only for keys no raw body owns, with the same Id64, BodyId and name rules.
    /// </summary>
    public OrreryBody FindModelBody(long? bodyId64, int? bodyId, string name)
    {
        var source = FindRawBody(bodyId64, bodyId, name);
        if (source != null)
        {
            return OrrerySourceBodyMetadata.IsSynthetic(source)
                ? FindSyntheticModelBody(source)
                : orreryBodiesBySource.TryGetValue(source, out var sourceMatch) ? sourceMatch : null;
        }

        if (HasRawBodyIdentity(bodyId64, bodyId, name))
        {
            return null;
        }

        if (bodyId64 is > 0 && modelBodiesById64.TryGetValue(bodyId64.Value, out var bodiesById64))
        {
            return bodiesById64.Count == 1 ? bodiesById64[0] : null;
        }

        if (bodyId is not null and not 0 && modelBodiesByBodyId.TryGetValue(bodyId.Value, out var bodiesByBodyId))
        {
            OrreryBody compatibleByBodyId = null;
            var normalizedName = NormalizeBodyName(name);
            for (var i = 0; i < bodiesByBodyId.Count; i++)
            {
                var candidate = bodiesByBodyId[i];
                if (!AreBodyNamesCompatible(normalizedName, candidate.Name))
                {
                    continue;
                }

                if (compatibleByBodyId != null)
                {
                    return null;
                }

                compatibleByBodyId = candidate;
            }

            if (compatibleByBodyId != null)
            {
                return compatibleByBodyId;
            }
        }

        var normalizedBodyName = NormalizeBodyName(name);
        if (normalizedBodyName != null
            && modelBodiesByName.TryGetValue(normalizedBodyName, out var bodiesByName))
        {
            return bodiesByName.Count == 1 ? bodiesByName[0] : null;
        }

        return null;
    }

    /// <summary>
    /// Synthetic nodes exist only in the tree, so this searches it by source reference, then by a
    /// unique non-zero BodyId, then by a unique trimmed name; any tie gives null.
    /// </summary>
    private OrreryBody FindSyntheticModelBody(Body sourceBody)
    {
        if (sourceBody == null || !OrrerySourceBodyMetadata.IsSynthetic(sourceBody))
        {
            return null;
        }

        var reference = RootBody?.Search(candidate =>
            candidate.IsSynthetic && candidate.SourceBody == sourceBody);
        if (reference != null)
        {
            return reference;
        }

        if (sourceBody.BodyId != 0)
        {
            var byBodyId = EnumerateModelBodies(RootBody)
                .Where(candidate => candidate.IsSynthetic && candidate.BodyId == sourceBody.BodyId)
                .ToList();
            if (byBodyId is {Count: 1})
            {
                return byBodyId[0];
            }
        }

        var normalizedName = NormalizeBodyName(sourceBody.Name);
        if (normalizedName == null)
        {
            return null;
        }

        var byName = EnumerateModelBodies(RootBody)
            .Where(candidate =>
                candidate.IsSynthetic
                && string.Equals(normalizedName, NormalizeBodyName(candidate.Name),
                    StringComparison.OrdinalIgnoreCase))
            .ToList();
        return byName.Count == 1 ? byName[0] : null;
    }

    /// <summary>
    /// Lazy depth-first pre-order walk; nested iterators make each yielded node cost time
    /// proportional to its depth.
    /// </summary>
    private static IEnumerable<OrreryBody> EnumerateModelBodies(OrreryBody body)
    {
        if (body == null)
        {
            yield break;
        }

        yield return body;
        foreach (var child in body.Children)
        {
            foreach (var descendant in EnumerateModelBodies(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Updates an existing non-synthetic node only and never adds; it returns the node found before
    /// the update, or null when there was none.
    /// </summary>
    public OrreryBody RefreshBody(Body sourceBody)
    {
        return ExecuteMutation(() => RefreshBodyCore(sourceBody));
    }

    private OrreryBody RefreshBodyCore(Body sourceBody)
    {
        if (sourceBody == null || OrrerySourceBodyMetadata.IsSynthetic(sourceBody))
        {
            return null;
        }

        var modelBody = FindModelBody(sourceBody);
        if (modelBody == null || modelBody.IsSynthetic)
        {
            return null;
        }

        var updatedBodies = new List<Body>();
        var affectedBodies = new List<OrreryBody>();
        // Adding is disabled and the reparent list is null, so a parent change still happens in
        // the tree but is not reported, and the result has topologyChanged false.
        ApplyBodyUpdateCore(sourceBody, false, null, updatedBodies, null, affectedBodies);
        CompleteUpdate(
            OrreryUpdateSource.Unknown,
            null,
            updatedBodies,
            null,
            false,
            affectedBodies);
        return modelBody;
    }

    /// <summary>
    /// Adds or updates a single body, then re-checks the parents of that body and of every body
    /// that names it as a parent.
    /// </summary>
    public OrreryUpdateResult ApplyBodyUpdate(Body sourceBody, OrreryUpdateSource source = OrreryUpdateSource.Unknown)
    {
        return ExecuteMutation(() => ApplyBodyUpdateCore(sourceBody, source));
    }

    private OrreryUpdateResult ApplyBodyUpdateCore(Body sourceBody, OrreryUpdateSource source)
    {
        var addedBodies = new List<Body>();
        var updatedBodies = new List<Body>();
        var reparentedBodies = new List<Body>();
        var affectedBodies = new List<OrreryBody>();
        ApplyBodyUpdateCore(sourceBody, true, addedBodies, updatedBodies, reparentedBodies, affectedBodies);
        ReevaluateAffectedParentChains(
            addedBodies.Concat(updatedBodies),
            reparentedBodies,
            affectedBodies);
        // Topology counts as changed only when something was added or reparented; pure content
        // updates report false.
        return CompleteUpdate(source, addedBodies, updatedBodies, reparentedBodies,
            addedBodies.Count > 0 || reparentedBodies.Count > 0, affectedBodies);
    }

    /// <summary>
    /// Merges every body of an incoming system into the model, but only when it is the same system
    /// as the current one.
    /// </summary>
    public OrreryUpdateResult ApplySystemUpdate(StarSystem sourceSystem,
        OrreryUpdateSource source = OrreryUpdateSource.Unknown)
    {
        return ExecuteMutation(() => ApplySystemUpdateCore(sourceSystem, source));
    }

    private OrreryUpdateResult ApplySystemUpdateCore(StarSystem sourceSystem, OrreryUpdateSource source)
    {
        var addedBodies = new List<Body>();
        var updatedBodies = new List<Body>();
        var reparentedBodies = new List<Body>();
        var affectedBodies = new List<OrreryBody>();
        // A null or different system returns an empty result without bumping the version.
        if (sourceSystem == null || StarSystem == null || !IsCompatibleSystem(sourceSystem))
        {
            return CompleteUpdate(source, addedBodies, updatedBodies, reparentedBodies, false, affectedBodies);
        }

        // Copied because updates append to or replace entries in StarSystem.Bodies, which may be
        // this very list when the same system object is passed in.
        var bodies = sourceSystem.Bodies?.ToList() ?? [];
        foreach (var body in bodies)
        {
            ApplyBodyUpdateCore(body, true, addedBodies, updatedBodies, reparentedBodies, affectedBodies);
        }

        ReevaluateAffectedParentChains(
            addedBodies.Concat(updatedBodies),
            reparentedBodies,
            affectedBodies);
        return CompleteUpdate(source, addedBodies, updatedBodies, reparentedBodies,
            addedBodies.Count > 0 || reparentedBodies.Count > 0, affectedBodies);
    }

    /// <summary>
    /// Runs the mutation under the exclusive write lock, so no Read callback observes a
    /// half-updated tree.
    /// </summary>
    private TResult ExecuteMutation<TResult>(Func<TResult> mutation)
    {
        synchronization.EnterWriteLock();
        try
        {
            return mutation();
        }
        finally
        {
            synchronization.ExitWriteLock();
        }
    }

    /// <summary>
    /// The same object is compatible; otherwise both identities must be known and equal, so two
    /// systems with unknown identity never merge.
    /// </summary>
    private bool IsCompatibleSystem(StarSystem sourceSystem)
    {
        if (ReferenceEquals(sourceSystem, StarSystem))
        {
            return true;
        }

        var currentIdentity = OrrerySystemIdentity.Capture(StarSystem);
        var sourceIdentity = OrrerySystemIdentity.Capture(sourceSystem);
        return currentIdentity.IsKnown && sourceIdentity.IsKnown && currentIdentity == sourceIdentity;
    }

    /// <summary>
    /// A body with an existing node is refreshed only when its content differs, so unchanged bodies
    /// are not listed as updated. Synthetic sources are never added. A new body is added only when
    /// allowed and either none of its keys belongs to a raw body or this exact object is already in
    /// the body list, so an ambiguous key does not produce a duplicate node.
    /// </summary>
    private OrreryBody ApplyBodyUpdateCore(
        Body sourceBody,
        bool allowAdd,
        List<Body> addedBodies,
        List<Body> updatedBodies,
        List<Body> reparentedBodies,
        List<OrreryBody> affectedBodies)
    {
        if (sourceBody == null)
        {
            return null;
        }

        var modelBody = FindModelBody(sourceBody);
        if (modelBody != null)
        {
            if (!modelBody.HasSameSourceContent(sourceBody))
            {
                RefreshBodyCore(modelBody, sourceBody, reparentedBodies, affectedBodies);
                updatedBodies?.Add(sourceBody);
            }

            return modelBody;
        }

        if (OrrerySourceBodyMetadata.IsSynthetic(sourceBody))
        {
            return null;
        }

        var missingExistingIdentity = HasRawBodyIdentity(sourceBody.Id64, sourceBody.BodyId, sourceBody.Name);
        if (!allowAdd || missingExistingIdentity && !ContainsSourceBody(sourceBody))
        {
            return null;
        }

        modelBody = AttachBodyCore(sourceBody);
        if (modelBody == null)
        {
            return null;
        }

        AddAffectedBody(affectedBodies, modelBody);
        AddAffectedBody(affectedBodies, modelBody.Parent);
        addedBodies?.Add(sourceBody);
        return modelBody;
    }

    /// <summary>
    /// The node's old keys are captured before anything changes, because its Id64, BodyId and Name
    /// follow its source and RefreshFrom replaces them. Indexes are removed under the old keys and
    /// re-added under the new ones. The parent is re-resolved without reusing a same-named node's
    /// parent, and a result that would put the node under itself keeps the previous parent.
    /// </summary>
    private OrreryBody RefreshBodyCore(
        OrreryBody modelBody,
        Body sourceBody,
        List<Body> reparentedBodies,
        List<OrreryBody> affectedBodies)
    {
        var previousSourceBody = modelBody.SourceBody;
        var previousId64 = modelBody.Id64;
        var previousBodyId = modelBody.BodyId;
        var previousName = modelBody.Name;
        var previousParent = modelBody.Parent;
        var newParent = FindParentForUpdate(sourceBody) ?? RootBody;
        if (newParent == modelBody || IsDescendantOf(newParent, modelBody))
        {
            newParent = previousParent;
        }

        var parentChanged = !ReferenceEquals(previousParent, newParent);
        // The distance is taken from the new parent before RefreshFrom, which receives it.
        var distanceToParent = newParent == null ? 0 : newParent.FindDistanceTo(sourceBody);
        RemoveRawBodyIndexes(previousSourceBody, previousId64, previousBodyId, previousName);
        RemoveModelBodyIndexes(modelBody, previousId64, previousBodyId, previousName);
        ReplaceSourceBody(previousSourceBody, sourceBody);

        if (parentChanged)
        {
            RemoveChild(previousParent, modelBody);
            modelBody.Parent = newParent;
            if (newParent != null && !ContainsChild(newParent, modelBody))
            {
                newParent.Children.Add(modelBody);
            }

            AddAffectedBody(affectedBodies, previousParent);
            AddAffectedBody(affectedBodies, newParent);
            AddReparentedBody(reparentedBodies, sourceBody);
            // Once the node has left, synthetic placeholders above its old position that are now
            // empty are removed.
            RemoveOrphanedSyntheticParents(previousParent, affectedBodies);
        }

        modelBody.RefreshFrom(sourceBody, distanceToParent);
        AddRawBodyIndexes(sourceBody);
        AddModelBodyIndexes(modelBody);
        AddAffectedBody(affectedBodies, modelBody);
        return modelBody;
    }

    /// <summary>
    /// Adds the body to StarSystem.Bodies (creating the list if needed) and links it, then builds a
    /// node for it. A star with BodyId 0 arriving while the root is synthetic becomes the new root;
    /// any other body goes under FindParent, which can reuse the parent of a same-named node,
    /// falling back to the root.
    /// </summary>
    private OrreryBody AttachBodyCore(Body sourceBody)
    {
        if (StarSystem?.Bodies == null)
        {
            if (StarSystem == null)
            {
                return null;
            }

            StarSystem.Bodies = [];
        }

        if (!ContainsSourceBody(sourceBody))
        {
            StarSystem.Bodies.Add(sourceBody);
        }

        sourceBody.System = StarSystem;
        StarSystem.UpdateLinks();

        if (RootBody?.IsSynthetic == true
            && sourceBody.BodyId == 0
            && sourceBody.IsStar)
        {
            MainAxisTilt = sourceBody.AxialTilt ?? 0;
            sourceBody.AxialTilt = 0;
            var newRoot = new OrreryBody(sourceBody, 0, null, this);
            RootBody = newRoot;
            AddRawBodyIndexes(sourceBody);
            AddModelBodyIndexes(newRoot);
            return newRoot;
        }

        var parent = FindParent(sourceBody) ?? RootBody;
        if (parent == null)
        {
            return null;
        }

        var distanceToParent = parent.FindDistanceTo(sourceBody);
        var modelBody = new OrreryBody(sourceBody, distanceToParent, parent, this);
        AddRawBodyIndexes(sourceBody);
        AddModelBodyIndexes(modelBody);
        return modelBody;
    }

    /// <summary>
    /// Collects the changed non-synthetic bodies plus every non-synthetic body whose parent
    /// references include a changed body's BodyId, then re-resolves the parent of each. Example:
    /// updating the body with BodyId 2 also re-checks every moon that lists 2 among its parents.
    /// </summary>
    private void ReevaluateAffectedParentChains(
        IEnumerable<Body> changedBodies,
        List<Body> reparentedBodies,
        List<OrreryBody> affectedBodies)
    {
        if (changedBodies == null || StarSystem?.Bodies == null)
        {
            return;
        }

        var changed = new HashSet<Body>(ReferenceEqualityComparer.Instance);
        foreach (var body in changedBodies)
        {
            if (body != null && !OrrerySourceBodyMetadata.IsSynthetic(body))
            {
                changed.Add(body);
            }
        }

        if (changed.Count == 0)
        {
            return;
        }

        var affected = new HashSet<Body>(ReferenceEqualityComparer.Instance);
        foreach (var body in changed)
        {
            affected.Add(body);
        }

        foreach (var body in StarSystem.Bodies)
        {
            if (body == null || OrrerySourceBodyMetadata.IsSynthetic(body))
            {
                continue;
            }

            if (body.Parents?.Any(parent => changed.Any(changedBody => parent.BodyId == changedBody.BodyId)) == true)
            {
                affected.Add(body);
            }
        }

        foreach (var body in affected)
        {
            ReevaluateParentCore(body, reparentedBodies, affectedBodies);
        }
    }

    /// <summary>
    /// Moves a node when its freshly resolved parent differs from the current one. Unlike
    /// RefreshBodyCore it leaves the node in place when the new parent would be itself or a
    /// descendant. Only the node's Distance is updated here; its other content is not refreshed.
    /// </summary>
    private void ReevaluateParentCore(
        Body sourceBody,
        List<Body> reparentedBodies,
        List<OrreryBody> affectedBodies)
    {
        if (sourceBody == null || OrrerySourceBodyMetadata.IsSynthetic(sourceBody))
        {
            return;
        }

        var modelBody = FindModelBody(sourceBody)
                        ?? RootBody?.Search(candidate => candidate.SourceBody == sourceBody);
        if (modelBody == null || modelBody.IsSynthetic)
        {
            return;
        }

        var previousParent = modelBody.Parent;
        var newParent = FindParentForUpdate(sourceBody) ?? RootBody;
        if (newParent == modelBody || IsDescendantOf(newParent, modelBody))
        {
            return;
        }

        if (ReferenceEquals(previousParent, newParent))
        {
            return;
        }

        var distanceToParent = newParent == null ? 0 : newParent.FindDistanceTo(sourceBody);
        RemoveChild(previousParent, modelBody);
        modelBody.Parent = newParent;
        if (newParent != null && !ContainsChild(newParent, modelBody))
        {
            newParent.Children.Add(modelBody);
        }

        modelBody.CelestialBody.Distance = distanceToParent;
        AddReparentedBody(reparentedBodies, sourceBody);
        AddAffectedBody(affectedBodies, previousParent);
        AddAffectedBody(affectedBodies, newParent);
        AddAffectedBody(affectedBodies, modelBody);
        RemoveOrphanedSyntheticParents(previousParent, affectedBodies);
    }

    /// <summary>
    /// Deduplicates by reference with a linear scan; a null list means the caller does not track
    /// affected nodes.
    /// </summary>
    private static void AddAffectedBody(List<OrreryBody> affectedBodies, OrreryBody body)
    {
        if (body == null || affectedBodies == null)
        {
            return;
        }

        for (var i = 0; i < affectedBodies.Count; i++)
        {
            if (ReferenceEquals(affectedBodies[i], body))
            {
                return;
            }
        }

        affectedBodies.Add(body);
    }

    /// <summary>
    /// Deduplicates with List.Contains, i.e. Body's own equality rather than reference identity; a
    /// null list silently ignores the body.
    /// </summary>
    private static void AddReparentedBody(List<Body> reparentedBodies, Body sourceBody)
    {
        if (sourceBody != null && reparentedBodies != null && !reparentedBodies.Contains(sourceBody))
        {
            reparentedBodies.Add(sourceBody);
        }
    }

    private static bool ContainsChild(OrreryBody parent, OrreryBody child)
    {
        return parent != null && parent.Children.Any(candidate => ReferenceEquals(candidate, child));
    }

    /// <summary>
    /// Removes every occurrence, walking backwards so removals do not shift entries still to be
    /// checked.
    /// </summary>
    private static void RemoveChild(OrreryBody parent, OrreryBody child)
    {
        if (parent == null)
        {
            return;
        }

        for (var i = parent.Children.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(parent.Children[i], child))
            {
                parent.Children.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Climbs from the given node while it is a childless synthetic node other than the root,
    /// detaching each. Example: a placeholder "Alpha 3" that loses its only moon is removed, and
    /// its synthetic parent too if that becomes empty.
    /// </summary>
    private void RemoveOrphanedSyntheticParents(OrreryBody candidate, List<OrreryBody> affectedBodies)
    {
        while (candidate != null
               && !ReferenceEquals(candidate, RootBody)
               && candidate.IsSynthetic
               && candidate.Children.Count == 0)
        {
            var parent = candidate.Parent;
            RemoveChild(parent, candidate);
            candidate.Parent = null;
            AddAffectedBody(affectedBodies, candidate);
            AddAffectedBody(affectedBodies, parent);
            candidate = parent;
        }
    }

    /// <summary>
    /// Walks parent links upward; a node counts as its own descendant, which is what the cycle
    /// checks need.
    /// </summary>
    private static bool IsDescendantOf(OrreryBody candidate, OrreryBody ancestor)
    {
        for (var current = candidate; current != null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    private bool ContainsSourceBody(Body sourceBody)
    {
        return IndexOfReference(StarSystem?.Bodies, sourceBody) >= 0;
    }

    /// <summary>
    /// On any change: invalidate affected state, repair barycentres and the root, rebuild all
    /// indexes since nodes moved or were renamed, invalidate again because repair appended to the
    /// same affected list, recalculate periods, then refresh MainStar, ModelIdentity and the
    /// version. With no change the result carries the old version.
    /// </summary>
    private OrreryUpdateResult CompleteUpdate(OrreryUpdateSource source, List<Body> addedBodies,
        List<Body> updatedBodies, List<Body> reparentedBodies, bool topologyChanged,
        List<OrreryBody> affectedBodies)
    {
        var changed = (addedBodies?.Count ?? 0) > 0 || (updatedBodies?.Count ?? 0) > 0 ||
                      (reparentedBodies?.Count ?? 0) > 0;
        if (changed)
        {
            InvalidateAffectedState(affectedBodies);
            RepairAffectedTopology(affectedBodies, reparentedBodies);
            RebuildIdentityIndexes();
            InvalidateAffectedState(affectedBodies);
            RecalculateAffectedOrbitalPeriods(affectedBodies);
            MainStar = RootBody?.Search(b => b.IsMainStar) ?? RootBody;
            ModelIdentity = OrreryModelIdentity.Capture(StarSystem);
            modelUpdateVersion++;
        }

        return new OrreryUpdateResult(this, source, addedBodies, updatedBodies, reparentedBodies,
            topologyChanged, ModelIdentity, modelUpdateVersion);
    }

    /// <summary>
    /// Gathers every barycentre above the affected nodes and processes the deepest first, so inner
    /// pairs collapse before outer ones are judged. After a collapse, the barycentres above both
    /// the old and the new parent are queued again. Nodes no longer under the root are skipped, and
    /// a barycentre left at the root is resolved by promoting the main star.
    /// </summary>
    private void RepairAffectedTopology(List<OrreryBody> affectedBodies,
        List<Body> reparentedBodies)
    {
        if (affectedBodies == null || affectedBodies.Count == 0)
        {
            return;
        }

        var candidates = new HashSet<OrreryBody>(ReferenceEqualityComparer.Instance);
        foreach (var body in affectedBodies)
        {
            AddBarycenterAncestors(body, candidates);
        }

        while (candidates.Count > 0)
        {
            // Depth is recomputed each round; equal depths are taken in set order.
            var candidateBarycentre = candidates.OrderByDescending(GetTreeDepth).First();
            candidates.Remove(candidateBarycentre);
            if (!IsInCurrentTree(candidateBarycentre))
            {
                continue;
            }

            var oldParent = candidateBarycentre.Parent;
            if (TryFlattenBarycenter(
                candidateBarycentre,
                collapsedBarycentrePrimaries,
                reparentedBodies,
                affectedBodies))
            {
                AddBarycenterAncestors(oldParent, candidates);
                AddBarycenterAncestors(candidateBarycentre.Parent, candidates);
            }
        }

        if (RootBody?.IsBarycenter == true)
        {
            PromoteMainStar(reparentedBodies, affectedBodies);
        }
    }

    private static void AddBarycenterAncestors(OrreryBody body, HashSet<OrreryBody> candidates)
    {
        for (var current = body; current != null; current = current.Parent)
        {
            if (current.IsBarycenter)
            {
                candidates.Add(current);
            }
        }
    }

    /// <summary>
    /// Counts parent links up to the top: the root is 0 and its children are 1.
    /// </summary>
    private static int GetTreeDepth(OrreryBody body)
    {
        var depth = 0;
        for (var current = body; current?.Parent != null; current = current.Parent)
        {
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// True only when parent links reach the current root, so detached barycentres and their old
    /// chains are rejected.
    /// </summary>
    private bool IsInCurrentTree(OrreryBody target)
    {
        if (target == null || RootBody == null)
        {
            return false;
        }

        for (var current = target; current != null; current = current.Parent)
        {
            if (ReferenceEquals(current, RootBody))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each affected node loses all derived state, while its ancestors lose only their local part,
    /// because their aggregates depend on the changed node.
    /// </summary>
    private void InvalidateAffectedState(IEnumerable<OrreryBody> affectedBodies)
    {
        if (affectedBodies == null)
        {
            return;
        }

        foreach (var body in affectedBodies.Where(body => body != null).Distinct())
        {
            body.InvalidateDerivedState();
            for (var parent = body.Parent; parent != null; parent = parent.Parent)
            {
                parent.InvalidateLocalDerivedState();
            }
        }
    }

    /// <summary>
    /// Ancestors are recalculated from the nearest upward, then the node's whole subtree in
    /// pre-order.
    /// </summary>
    private void RecalculateAffectedOrbitalPeriods(IEnumerable<OrreryBody> affectedBodies)
    {
        if (affectedBodies == null)
        {
            return;
        }

        foreach (var body in affectedBodies.Where(body => body != null).Distinct())
        {
            for (var ancestor = body.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                ancestor.CalculateOrbitalPeriod();
            }

            RecalculateOrbitalPeriods(body);
        }
    }

    /// <summary>
    /// Clears all identity indexes and rebuilds them from the current body list and tree; the
    /// collapse record and the main-star index cache are kept.
    /// </summary>
    private void RebuildIdentityIndexes()
    {
        indexedRawBodies.Clear();
        rawBodiesById64.Clear();
        rawBodiesByBodyId.Clear();
        rawBodiesByName.Clear();
        indexedSyntheticBodies.Clear();
        orreryBodiesBySource.Clear();
        modelBodiesById64.Clear();
        modelBodiesByBodyId.Clear();
        modelBodiesByName.Clear();
        BuildIdentityIndexes();
    }

    /// <summary>
    /// True when any key is owned by a raw body, even a shared one; used to tell an ambiguous key
    /// from an unknown one.
    /// </summary>
    private bool HasRawBodyIdentity(long? bodyId64, int? bodyId, string name)
    {
        if (bodyId64 is > 0 && rawBodiesById64.ContainsKey(bodyId64.Value))
        {
            return true;
        }

        if (bodyId is not null and not 0 && rawBodiesByBodyId.ContainsKey(bodyId.Value))
        {
            return true;
        }

        var normalizedName = NormalizeBodyName(name);
        return normalizedName != null && rawBodiesByName.ContainsKey(normalizedName);
    }

    /// <summary>
    /// Swaps the new source into the old one's slot, keeping list order; if the old one is absent,
    /// the new one is appended unless already present. UpdateLinks runs in every case.
    /// </summary>
    private void ReplaceSourceBody(Body previousSourceBody, Body sourceBody)
    {
        if (StarSystem?.Bodies == null)
        {
            return;
        }

        if (!ReferenceEquals(previousSourceBody, sourceBody))
        {
            var index = IndexOfReference(StarSystem.Bodies, previousSourceBody);
            if (index >= 0)
            {
                StarSystem.Bodies[index] = sourceBody;
            }
            else if (IndexOfReference(StarSystem.Bodies, sourceBody) < 0)
            {
                StarSystem.Bodies.Add(sourceBody);
            }
        }

        sourceBody.System = StarSystem;
        StarSystem.UpdateLinks();
    }

    /// <summary>
    /// Synthetic bodies only join their set; all other bodies get full raw indexes. Model nodes are
    /// indexed by walking the tree, so only attached nodes are found.
    /// </summary>
    private void BuildIdentityIndexes()
    {
        if (StarSystem?.Bodies != null)
        {
            for (var i = 0; i < StarSystem.Bodies.Count; i++)
            {
                var body = StarSystem.Bodies[i];
                if (body == null)
                {
                    continue;
                }

                if (OrrerySourceBodyMetadata.IsSynthetic(body))
                {
                    indexedSyntheticBodies.Add(body);
                }
                else
                {
                    indexedRawBodies.Add(body);
                    AddRawBodyIndexes(body);
                }
            }
        }

        IndexModelBody(RootBody);
    }

    private void IndexModelBody(OrreryBody body)
    {
        if (body == null)
        {
            return;
        }

        AddModelBodyIndexes(body);
        for (var i = 0; i < body.Children.Count; i++)
        {
            IndexModelBody(body.Children[i]);
        }
    }

    /// <summary>
    /// Id64 is indexed only when positive and BodyId only when non-zero, so a body with BodyId 0 is
    /// reachable only by Id64 or name. Names are trimmed and compared case-insensitively by the
    /// dictionary.
    /// </summary>
    private void AddRawBodyIndexes(Body body)
    {
        if (body == null || OrrerySourceBodyMetadata.IsSynthetic(body))
        {
            return;
        }

        indexedRawBodies.Add(body);
        if (body.Id64 > 0)
        {
            AddIndexedValue(rawBodiesById64, body.Id64, body);
        }

        if (body.BodyId != 0)
        {
            AddIndexedValue(rawBodiesByBodyId, body.BodyId, body);
        }

        var normalizedName = NormalizeBodyName(body.Name);
        if (normalizedName != null)
        {
            AddIndexedValue(rawBodiesByName, normalizedName, body);
        }
    }

    /// <summary>
    /// Uses the keys the caller captured before the change, not the body's current values, and does
    /// nothing when the body was not indexed.
    /// </summary>
    private void RemoveRawBodyIndexes(Body body, long id64, int? bodyId, string name)
    {
        if (body == null || !indexedRawBodies.Remove(body))
        {
            return;
        }

        if (id64 > 0)
        {
            RemoveIndexedValue(rawBodiesById64, id64, body);
        }

        if (bodyId is not null and not 0)
        {
            RemoveIndexedValue(rawBodiesByBodyId, bodyId.Value, body);
        }

        var normalizedName = NormalizeBodyName(name);
        if (normalizedName != null)
        {
            RemoveIndexedValue(rawBodiesByName, normalizedName, body);
        }
    }

    /// <summary>
    /// Synthetic nodes are excluded from every model index, which is why the synthetic lookups
    /// search the tree instead.
    /// </summary>
    private void AddModelBodyIndexes(OrreryBody body)
    {
        if (body == null || body.IsSynthetic)
        {
            return;
        }

        if (body.SourceBody != null)
        {
            orreryBodiesBySource[body.SourceBody] = body;
        }

        if (body.Id64 > 0)
        {
            AddIndexedValue(modelBodiesById64, body.Id64, body);
        }

        if (body.BodyId != null && body.BodyId != 0)
        {
            AddIndexedValue(modelBodiesByBodyId, body.BodyId.Value, body);
        }

        var normalizedName = NormalizeBodyName(body.Name);
        if (normalizedName != null)
        {
            AddIndexedValue(modelBodiesByName, normalizedName, body);
        }
    }

    private void RemoveModelBodyIndexes(OrreryBody body, long id64, int? bodyId, string name)
    {
        if (body == null || body.IsSynthetic)
        {
            return;
        }

        if (body.SourceBody != null)
        {
            orreryBodiesBySource.Remove(body.SourceBody);
        }

        if (id64 > 0)
        {
            RemoveIndexedValue(modelBodiesById64, id64, body);
        }

        if (bodyId is not null and not 0)
        {
            RemoveIndexedValue(modelBodiesByBodyId, bodyId.Value, body);
        }

        var normalizedName = NormalizeBodyName(name);
        if (normalizedName != null)
        {
            RemoveIndexedValue(modelBodiesByName, normalizedName, body);
        }
    }

    /// <summary>
    /// Keeps a list per key so a shared key is visible to lookups as more than one value.
    /// </summary>
    private static void AddIndexedValue<TKey, TValue>(Dictionary<TKey, List<TValue>> index, TKey key, TValue value)
    {
        if (!index.TryGetValue(key, out var values))
        {
            values = new List<TValue>(1);
            index.Add(key, values);
        }

        values.Add(value);
    }

    /// <summary>
    /// Removes every reference-equal entry and drops a key once its list is empty, so ContainsKey
    /// in HasRawBodyIdentity stays accurate.
    /// </summary>
    private static void RemoveIndexedValue<TKey, TValue>(Dictionary<TKey, List<TValue>> index, TKey key, TValue value)
    {
        if (!index.TryGetValue(key, out var values))
        {
            return;
        }

        for (var i = values.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(values[i], value))
            {
                values.RemoveAt(i);
            }
        }

        if (values.Count == 0)
        {
            index.Remove(key);
        }
    }

    /// <summary>
    /// Reference equality, first match only; -1 when absent.
    /// </summary>
    private static int IndexOfReference<T>(IList<T> values, T value)
    {
        for (var i = 0; i < values.Count; i++)
        {
            if (ReferenceEquals(values[i], value))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A blank name on either side counts as compatible, so a BodyId query without a name accepts
    /// any single candidate for that id.
    /// </summary>
    private static bool AreBodyNamesCompatible(string normalizedQueryName, string candidateName)
    {
        var normalizedCandidateName = NormalizeBodyName(candidateName);
        return normalizedQueryName == null
               || normalizedCandidateName == null
               || string.Equals(normalizedQueryName, normalizedCandidateName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank or whitespace-only names become null and are never indexed; case is left to the
    /// comparers.
    /// </summary>
    private static string NormalizeBodyName(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Stars reach SolarMasses times 100000. Other bodies reach 0.1 plus twice their mass, with
    /// mass floored at 1e-05: 1 gives 2.1, and 0 gives about 0.10002.
    /// </summary>
    private static double CalculateMaxDistance(Body body)
    {
        if (body.IsStar)
        {
            return body.SolarMasses.GetValueOrDefault() * 100_000;
        }

        var earthMasses = Math.Max(1e-05, body.EarthMasses.GetValueOrDefault());
        var dynamicMultiplier = 0.1 / earthMasses + 2;

        return earthMasses * dynamicMultiplier;
    }

    /// <summary>
    /// Public entry that may reuse the parent of an existing node with the same name.
    /// </summary>
    public OrreryBody FindParent(Body body)
    {
        return FindParent(body, true);
    }

    private OrreryBody FindParentForUpdate(Body body)
    {
        return FindParent(body, false);
    }

    /// <summary>
    /// Resolution order: the parent of a same-named node (when reuse is allowed); the first
    /// declared parent reference; the structure of the name; a gravitational heuristic; and finally
    /// the root. Each step runs only when the previous one found nothing.
    /// </summary>
    private OrreryBody FindParent(Body body, bool reuseExistingParent)
    {
        if (reuseExistingParent)
        {
            var reference = RootBody.Search(body.Name);
            if (reference != null)
            {
                return reference.Parent;
            }
        }

        OrreryBody parentOfBody = null;

        // Only the first declared parent is resolved.
        if (body.Parents is {Count: > 0})
        {
            var firstParent = body.Parents.First();
            int? bodyId = null;
            // A Star id takes precedence over a Planet id, which takes precedence over a Null id,
            // each counted when zero or above.
            if (firstParent.Star >= 0)
            {
                bodyId = firstParent.Star;
            }
            else if (firstParent.Planet >= 0)
            {
                bodyId = firstParent.Planet;
            }
            else if (firstParent.Null >= 0)
            {
                // A missing barycentre is created here, which adds it to StarSystem.Bodies so the
                // lookup below can find it.
                bodyId = firstParent.Null;
                Body parent = StarSystem.Bodies.FirstOrDefault(b =>
                                  b.BodyId == bodyId && !OrrerySourceBodyMetadata.IsSynthetic(b))
                              ?? StarSystem.Bodies.FirstOrDefault(b => b.BodyId == bodyId);
                if (parent == null)
                {
                    parent = CreateBarycenter(StarSystem, body.Parents);
                }
            }

            if (bodyId != null)
            {
                var parent = StarSystem.Bodies.FirstOrDefault(b =>
                                 b.BodyId == bodyId && !OrrerySourceBodyMetadata.IsSynthetic(b))
                             ?? StarSystem.Bodies.FirstOrDefault(b => b.BodyId == bodyId);
                // A body naming itself as its parent goes to the root; otherwise the parent's node
                // is found or built, and null continues to name parsing.
                parentOfBody = ReferenceEquals(parent, body) ? RootBody : FindOrreryBody(parent);
            }
        }

        if (parentOfBody == null)
        {
            // The parent name is the body name minus its last part: "Alpha A 3 b" yields parent
            // "Alpha A 3" and code "b".
            var parts = FindPlanetNameParts(body.Name);
            if (parts != null)
            {
                var count = parts.Count;
                if (count > 1)
                {
                    var missingParts = parts.Take(count - 1);
                    var code = parts.Last();
                    var match = StarRegex.Match(body.Name);
                    if (match.Success)
                    {
                        if (code.Length > 1)
                        {
                            var codeLetter = code[0];
                            parts.Add(codeLetter.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            var name = ConstructName(parts);
                            if (StarSystem.Bodies.Any(b => b.Name == name))
                            {
                                missingParts = parts;
                            }
                        }
                    }

                    // Parent nodes that do not exist yet are created as synthetic placeholders
                    // near the body's own distance.
                    parentOfBody = FindOrreryBody(missingParts, body.DistanceToArrival, body);
                    var parentName = ConstructName(missingParts);
                    // Looks among the parent's children for the preceding sibling ("b" looks for
                    // "a", "3" for "2"), taking the one whose given distance is nearest this
                    // body's.
                    var previousSibling = CalculateSiblingCode(code);
                    var myDistance = CalculateDistance(body) ?? 0;

                    var firstChild = parentOfBody.Children.Where(child =>
                            child.Name == parentName + " " + previousSibling)
                        .Select(child => new
                        {
                            child,
                            distance = child.CelestialBody.GivenDistance ?? double.MaxValue
                        })
                        .Select(b => new
                        {
                            b,
                            delta = Math.Abs(b.distance - myDistance)
                        })
                        .OrderBy(b => b.delta)
                        .Select(b => new
                        {
                            b.b.child,
                            b.b.distance
                        }).FirstOrDefault();

                    if (firstChild != null)
                    {
                        // A large own orbit vetoes the sibling: with sibling mass 1 the tolerance
                        // is 3.05, so at separation 10 an axis distance above 30.5 keeps the body
                        // off the sibling.
                        if (body.SemiMajorAxis != null && body.SemiMajorAxis > 0)
                        {
                            var semiMajorDistance = body.SemiMajorAxis.Value * 499.004;
                            var separation = Math.Abs(myDistance - firstChild.distance);
                            var siblingMasses = Math.Max(1e-05, firstChild.child.CelestialBody.EarthMasses);
                            var tolerance = 0.05 / siblingMasses + 3;
                            if (separation > 0 && semiMajorDistance > tolerance * separation)
                            {
                                firstChild = null;
                            }
                        }
                    }

                    // If the body is close enough to that sibling it becomes the sibling's
                    // satellite. The threshold is 0.1 unless the parent is a star: then a star
                    // uses sqrt(sibling mass)/(level+1), and other bodies use sqrt(levelFactor ×
                    // combined mass) + 12/level. Example: level 1, combined mass 3 gives
                    // sqrt(36)+12 = 18.
                    if (firstChild != null)
                    {
                        var separation = Math.Abs(myDistance - firstChild.distance);
                        var siblingMasses = firstChild.child.CelestialBody.EarthMasses;
                        var combinedMasses = body.EarthMasses.GetValueOrDefault() + siblingMasses;
                        double level = firstChild.child.Level;
                        var threshold = 0.1;
                        if (parentOfBody.IsStar)
                        {
                            if (body.IsStar)
                            {
                                threshold = Math.Sqrt(siblingMasses) / (level + 1);
                            }
                            else
                            {
                                var levelOffset = 12 / level;
                                var levelFactor = level == 1 ? 12 : 1;
                                threshold = Math.Sqrt(levelFactor * combinedMasses) + levelOffset;
                            }
                        }

                        if (separation < threshold)
                        {
                            parentOfBody = firstChild.child;
                        }
                    }
                }
            }
        }

        // Candidates are other bodies that are heavier, lie within their own reach
        // (CalculateMaxDistance) of this body's distance, and do not list this body as a parent;
        // an unknown candidate distance counts as 0.
        if (parentOfBody == null)
        {
            var bodyDistance = CalculateDistance(body);
            if (bodyDistance != null)
            {
                var bodyMass = body.SolarMasses.GetValueOrDefault() * 332946 + body.EarthMasses.GetValueOrDefault();
                var potentialMajorParents = StarSystem.Bodies
                    .Where(b => b != body)
                    .Select(b => new
                    {
                        body = b,
                        distance = CalculateDistance(b) ?? 0.0
                    })
                    .Select(b => new
                    {
                        b,
                        maxDistance = CalculateMaxDistance(b.body)
                    })
                    .Select(b => new
                    {
                        b, distanceBetweenThisAndThat = Math.Abs(b.b.distance - bodyDistance.Value)
                    })
                    .Select(b => new
                    {
                        b,
                        mass = b.b.b.body.SolarMasses.GetValueOrDefault() * 332946 +
                               b.b.b.body.EarthMasses.GetValueOrDefault()
                    })
                    .Where(b =>
                        b.b.distanceBetweenThisAndThat < b.b.b.maxDistance
                        && b.mass > bodyMass
                        && b.b.b.b.body.Parents?.Any(p => p.BodyId == body.BodyId) != true)
                    .Select(b => b.b.b.b.body);

                var maximumForce = 0.0;
                var bigForce = 0.0;
                Body bigForceCandidate = null;
                Body forceCandidate = null;
                // The strongest star is tracked in bigForce/forceCandidate and the strongest
                // non-star in maximumForce/bigForceCandidate.
                foreach (var candidate in potentialMajorParents)
                {
                    var force = CalculateGravitationalInfluence(candidate, body);
                    if (candidate.IsStar)
                    {
                        if (force > bigForce)
                        {
                            bigForce = force;
                            forceCandidate = candidate;
                        }
                    }
                    else if (force > maximumForce)
                    {
                        maximumForce = force;
                        bigForceCandidate = candidate;
                    }
                }

                // The non-star wins when its force is within two orders of magnitude of the
                // star's. Example: star 1e20 and planet 5e18 give logs 20 and about 18.7, so the
                // planet wins. With no star, Log10(0) is negative infinity and any non-star wins.
                var biggestForce = Math.Log10(bigForce);
                var stellarForce = Math.Log10(maximumForce);
                var closestMajorParent = (Body)null;

                if (bigForceCandidate != null && stellarForce > biggestForce - 2)
                {
                    closestMajorParent = bigForceCandidate;
                }
                else
                {
                    closestMajorParent = forceCandidate;
                }

                if (closestMajorParent != null)
                {
                    // An existing node with the candidate's name is preferred; otherwise one is
                    // built.
                    parentOfBody = RootBody.Search(closestMajorParent.Name);
                    parentOfBody ??= FindOrreryBody(closestMajorParent);
                }
            }
        }

        return parentOfBody ?? RootBody;
    }

    /// <summary>
    /// Barycentre names are excluded. Trailing empty groups are dropped, and the remaining parts
    /// keep their trailing spaces, which ConstructName trims.
    /// </summary>
    private List<string> FindPlanetNameParts(string name)
    {
        if (name.Contains(" barycentre ", StringComparison.OrdinalIgnoreCase) ||
            name.Contains(" barycenter ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var match = PlanetRegex.Match(name);
        if (match.Success)
        {
            var parts = match.Groups.Cast<Group>().Select(g => g.Value).Skip(1);
            parts = parts.Reverse().SkipWhile(string.IsNullOrWhiteSpace).Reverse();

            return parts.ToList();
        }

        return null;
    }

    /// <summary>
    /// Returns the system name and the letter group; for the bare system name the letter part is
    /// empty.
    /// </summary>
    private List<string> FindStarNameParts(string name)
    {
        var match = StarRegex.Match(name);
        if (!match.Success || match.Groups.Count < 3)
        {
            return null;
        }

        return [match.Groups[1].Value, match.Groups[3].Value];
    }

    /// <summary>
    /// Numeric codes step down by one ("3" gives "2"); otherwise only the first character is
    /// stepped back ("c" gives "b").
    /// </summary>
    private static string CalculateSiblingCode(string code)
    {
        if (int.TryParse(code, out var number))
        {
            return (number - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var letter = code[0];
        return ((char)(letter - 1)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Places every body of the system under the root built by FindMainStar. It creates missing
    /// barycentres, attaches children in passes by declared parents, names, distance limits and
    /// stellar pull, and finally hangs whatever is left directly on the root. Returns false only
    /// when the root's first FindChildren call reports false.
    /// </summary>
    private bool FindBodies()
    {
        // When every non-root body carries parent data, create the barycentres it references.
        var pureSpansh = StarSystem.Bodies.Where(b => b.BodyId != 0).All(b => b.Parents != null);
        if (pureSpansh)
        {
            // Every referenced barycentre id without a body, taken in descending order, is created
            // from the parent chain of its first child.
            var parentIds = StarSystem.Bodies.Where(b => b.Parents != null)
                .SelectMany(b => b.Parents.Where(p => p.Null >= 0)).Select(p => p.Null)
                .Distinct().OrderByDescending(id => id);
            foreach (var id in parentIds)
            {
                if (!StarSystem.Bodies.Any(b => b.BodyId == id))
                {
                    var children = StarSystem.Bodies.Where(b =>
                        b.Parents?.FirstOrDefault()?.Null == id);
                    if (children.Any())
                    {
                        var child = children.First();
                        CreateBarycenter(StarSystem, child.Parents);
                    }
                }
            }
        }

        // Bodies other than the root and belts are ordered heaviest first, so massive bodies are
        // placed before the bodies that may orbit them.
        var bodies = StarSystem.Bodies.Where(body => body.Name != RootBody.Name && "Belt" != body.Type).Select(
            body => new
            {
                body,
                mass = body.SolarMasses.GetValueOrDefault() * 332946 + body.EarthMasses.GetValueOrDefault()
            }).OrderByDescending(b => b.mass).Select(b => b.body).ToList();

        if (RootBody.FindChildren(bodies, pureSpansh))
        {
            if (pureSpansh && bodies.Any())
            {
                foreach (var body in bodies)
                {
                    // After this, later FindParent calls for these bodies can no longer use their
                    // declared parents and fall back to names and gravity.
                    body.Parents = null; //Prevents parent call looping a second and third time
                }

                RootBody.FindChildren(
                    bodies,
                    false);
            }

            // Deferred query over all stars, re-evaluated each time it is enumerated.
            var centralBody = StarSystem.Bodies.Where(b => b.IsStar);

            // If the root is not the main star, attach the remaining main star to it.
            if (!RootBody.IsMainStar)
            {
                // With a barycentre at the root, the flagged main star is placed under it at its
                // axis-derived distance and taken out of the pending list.
                var centralBodyAsStar = bodies.FirstOrDefault(b => b.MainStar.GetValueOrDefault());

                if (centralBodyAsStar != null)
                {
                    var mainStarDistance = centralBodyAsStar.SemiMajorAxis.GetValueOrDefault() * 499.004;
                    var centralStar = new OrreryBody(centralBodyAsStar, mainStarDistance, RootBody, this);
                    bodies.Remove(centralBodyAsStar);
                }
            }

            if (bodies.Any())
            {
                var unaccountedBodies = new List<Body>();
                foreach (var body in bodies)
                {
                    // A non-root parent is accepted only when the body lies within the parent's
                    // reach; accepted bodies are removed after the loop so the list is not changed
                    // while it is enumerated.
                    var parent = FindParent(body);
                    if (parent != null && !ReferenceEquals(parent, RootBody))
                    {
                        var distance = body.DistanceToArrival != null && parent.CelestialBody.GivenDistance != null
                            ? body.DistanceToArrival.Value - parent.CelestialBody.GivenDistance.Value
                            : parent.TotalDistanceToArrival - CalculateDistance(body).GetValueOrDefault();

                        var maxDistance = parent.CalculateMaxDistance();

                        distance = Math.Abs(distance);
                        if (distance < maxDistance)
                        {
                            var newBody = new OrreryBody(body, distance, parent, this);
                            unaccountedBodies.Add(body);
                        }
                    }
                }

                unaccountedBodies.ForEach(b => bodies.Remove(b));

                // There are some cases where orbital period parent offsets are incorrect
                foreach (var body in bodies)
                {
                    // A leftover body is re-anchored to the star closest to it by distance, where
                    // only stars nearer than the body's own distance qualify; its
                    // DistanceToArrival becomes that star's total plus its scaled axis, or the
                    // star's total when no axis is known.
                    var bodyDistance = CalculateDistance(body).GetValueOrDefault();
                    var closestDistance = bodyDistance;
                    var closestBody = (Body)null;
                    foreach (var star in centralBody)
                    {
                        var starDistance = CalculateDistance(star);
                        if (starDistance != null)
                        {
                            var starEffectiveDistance = Math.Abs(starDistance.Value - bodyDistance);
                            if (starEffectiveDistance < closestDistance)
                            {
                                closestBody = star;
                                closestDistance = starEffectiveDistance;
                            }
                        }
                    }

                    if (closestBody != null)
                    {
                        var parentBody = FindOrreryBody(closestBody);
                        if (parentBody != null)
                        {
                            if (body.SemiMajorAxis != null && body.SemiMajorAxis > 0)
                            {
                                body.DistanceToArrival = parentBody.TotalDistanceToArrival +
                                                         body.SemiMajorAxis.Value * 499.004;
                            }
                            else
                            {
                                body.DistanceToArrival = parentBody.TotalDistanceToArrival;
                            }
                        }
                    }
                }
            }

            foreach (var starBody in centralBody)
            {
                var star = FindOrreryBody(starBody);

                // Moons to move are nodes under a different star that sit farther from that star
                // than from this one and are lighter than this star.
                var moons = StarSystem.Bodies.Where(b => b.Name != star.Name)
                    .Select(body => new
                    {
                        body,
                        orreryBody = RootBody.Search(body.Name)
                    }).Where(b => b.orreryBody?.Parent != null
                                  && !ReferenceEquals(b.orreryBody, star.Parent)
                                  && b.orreryBody.Parent.IsStar
                                  && CalculateDistanceBetween(b.orreryBody, b.orreryBody.Parent) >
                                  CalculateDistanceBetween(b.orreryBody, star)
                                  && b.orreryBody.CelestialBody.EarthMasses < star.CelestialBody.EarthMasses)
                    .Select(
                        b => new
                        {
                            body = b.body,
                            OrreryBody = b.orreryBody
                        });
                if (moons.Any())
                {
                    foreach (var moon in moons)
                    {
                        var orreryBody = moon.OrreryBody;
                        // Only non-standard names are moved, and only when this star's pull
                        // exceeds the current parent's pull.
                        if (!IsStandardizedName(orreryBody.Name))
                        {
                            var previousForce = orreryBody.Parent.CalculateGravitationalInfluence(orreryBody);
                            var newForce = star.CalculateGravitationalInfluence(orreryBody);
                            if (newForce > previousForce)
                            {
                                moon.OrreryBody.Parent.Children.Remove(moon.OrreryBody);
                                moon.OrreryBody.Parent = star;
                                star.Children.Add(moon.OrreryBody);
                            }
                        }
                    }
                }

                star.FindChildren(bodies, false);
            }


            // Leftovers go on the root one by one, heaviest first, at their own distance, or 500
            // beyond the farthest root child when it is unknown (a farthest child at 2000 gives
            // 2500); each may take children from the remaining list.
            var virtualDistance = 500.0;
            while (bodies.Any())
            {
                var vdist = virtualDistance + (RootBody.Children.Any()
                    ? RootBody.Children.Max(b => b.CelestialBody.Distance)
                    : 0);

                var orderedBodies = bodies.Select(b => new
                    {
                        b,
                        mass = b.SolarMasses.GetValueOrDefault() * 332946 + b.EarthMasses.GetValueOrDefault()
                    }).OrderByDescending(b => b.mass)
                    .Select(b => b.b).ToList();

                var body = orderedBodies.First();
                var newBody = new OrreryBody(body, CalculateDistance(body).GetValueOrDefault(vdist), RootBody,
                    this);

                bodies.Remove(body);
                newBody.FindChildren(bodies, false);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Newtonian attraction G·m1·m2/d² between two bodies, with combined masses scaled by
    /// 5.9722E+24 and floored at 1, and distances along arrival distance multiplied by 299792458. A
    /// difference below 0.1 uses 0.1 as the divisor. The value is only compared between candidates.
    /// </summary>
    private double CalculateGravitationalInfluence(Body big, Body small)
    {
        // Use actual gravity formula between these two bodies
        var minimumMass = 1.0;
        var bigMass = Math.Max(minimumMass,
            (big.SolarMasses.GetValueOrDefault() * 332946 + big.EarthMasses.GetValueOrDefault()) * 5.9722E+24);
        var smallMass = Math.Max(minimumMass,
            (small.SolarMasses.GetValueOrDefault() * 332946 + small.EarthMasses.GetValueOrDefault()) * 5.9722E+24);
        var d1 = CalculateDistance(big).GetValueOrDefault() * 299792458.0;
        var d2 = CalculateDistance(small).GetValueOrDefault() * 299792458.0;
        var distanceDifference = Math.Abs(d1 - d2);
        var distanceDifferenceSquared = distanceDifference < 0.1 ? 0.1 : Math.Pow(d1 - d2, 2);
        const double G = 6.67408E-11;

        var radiationPressure = G * bigMass * smallMass / distanceDifferenceSquared;

        return radiationPressure;
    }

    /// <summary>
    /// Parts must include at least one non-blank entry, because Aggregate throws on an empty
    /// sequence.
    /// </summary>
    private static string ConstructName(IEnumerable<string> parts)
    {
        //Also trims the result, which could otherwise end with a space, while being the same
        //name as its supposed sibling.
        return parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
            .Aggregate((x, y) => x + " " + y);
    }

    /// <summary>
    /// Resolves a parent name to a node: no parts or the system name give the root, then an
    /// existing node, then a raw body. Star-style names are tried against stars with a lowercase
    /// suffix, the main-star index, the standard name, the strongest pull on the child, and stars
    /// ordered by distance. If all fail, a synthetic placeholder is created, recursively with its
    /// own parents.
    /// </summary>
    private OrreryBody FindOrreryBody(IEnumerable<string> parts, double? virtualDistance, Body kid)
    {
        if (parts == null || !parts.Any())
        {
            return RootBody;
        }

        var name = ConstructName(parts);

        if (name == StarSystem.Name)
        {
            return RootBody;
        }

        var reference = RootBody.Search(name);
        if (reference != null)
        {
            return reference;
        }

        var body = StarSystem.Bodies.FirstOrDefault(b => b.Name == name);
        if (body != null)
        {
            return FindOrreryBody(body);
        }

        // All parts of the name don't exist, therefore some parts should be created now.

        string type = null;

        if (StarRegex.IsMatch(name))
        {
            // Case-sensitive check for a star named the same plus one lowercase letter, so "Alpha
            // B" finds "Alpha Ba".
            var barycentres = StarSystem.Bodies.Where(star =>
                star.IsStar && Regex.IsMatch(star.Name, "^(" + Regex.Escape(name) + ")[a-z]$")
            );

            body = barycentres.FirstOrDefault();
            if (body != null)
            {
                return FindOrreryBody(body);
            }
        }

        var match = StarRegex.Match(name);
        if (match.Success && match.Groups[3].Length > 0)
        {
            var code = match.Groups[3].Value.ToUpper(System.Globalization.CultureInfo.InvariantCulture)[0];
            // Only the first letter counts: "A" is 0 and "B" is 1; a letter equal to the main-star
            // index resolves to the root.
            var massNo = code - 'A';

            var hypotheticalMainStarIndex = FindMainStarIndex();

            if (massNo == hypotheticalMainStarIndex)
            {
                return RootBody;
            }

            // Planet-style names are excluded so only star-named bodies are ranked.
            var stars = StarSystem.Bodies.Where(b => b.IsStar && !IsStandardPlanetName(b.Name));

            var standardizedName = $"{StarSystem.Name} {code}";
            body = stars.FirstOrDefault(s => s.Name == standardizedName);

            // With a child to place, the star with the strongest pull on it is chosen, so ordering
            // by distance applies only when no child is given.
            if (body == null && kid != null)
            {
                var orderedBarycentres1 = stars.Select(star => new
                    {
                        star,
                        force = CalculateGravitationalInfluence(star, kid)
                    })
                    .OrderByDescending(b => b.force)
                    .Select(b => b.star);

                body = orderedBarycentres1.FirstOrDefault();
            }

            if (body == null)
            {
                var orderedBarycentres =
                    stars.OrderBy(b => b.DistanceToArrival.GetValueOrDefault())
                        .ThenBy(b => b.Name).ToArray();

                // An index beyond the known stars leaves the body unresolved and marks the
                // placeholder to be created as a star.
                if (orderedBarycentres.Length > massNo)
                {
                    body = orderedBarycentres[massNo];
                }
                else
                {
                    type = "Star";
                }
            }
        }

        if (body != null)
        {
            return FindOrreryBody(body);
        }

        // Spansh refers to both secondaries in `12 Ceti A BA` as `12 Cet A`.
        var barycentreSuffix = Regex.Match(name, " ([A-Z]{2,})$");
        // The first letter of a suffix of two or more capitals names the star that stands for the
        // pair.
        if (barycentreSuffix.Success)
        {
            var suffix = barycentreSuffix.Groups[1].Value;
            var starName = $"{StarSystem.Name} {suffix[0]}";
            body = StarSystem.Bodies.FirstOrDefault(b => b.Name == starName);
            if (body != null)
            {
                return FindOrreryBody(body);
            }
        }

        // A placeholder sits 50 inside its child, but never below 1: 300 gives 250 and 30 gives 1;
        // an unknown distance gives 0 and 0 stays 0.
        if (virtualDistance == null)
        {
            virtualDistance = 0;
        }
        else if (virtualDistance > 0)
        {
            virtualDistance = Math.Max(1, virtualDistance.Value - 50);
        }

        var parent = new Body
        {
            Name = name,
            Type = type ?? "Planet",
            DistanceToArrival = virtualDistance
        };
        OrrerySourceBodyMetadata.MarkSynthetic(parent);

        // The placeholder's own parent is resolved from the name minus its last part, passing the
        // placeholder as the child so star choice can use its pull.
        var parentParent = FindOrreryBody(parts.Take(parts.Count() - 1), virtualDistance, parent);
        var parentBody = new OrreryBody(parent, virtualDistance.GetValueOrDefault(), parentParent, this);

        return parentBody;
    }

    /// <summary>
    /// Finds the node for a body by source reference, by BodyId among synthetic nodes, or by name,
    /// and builds one under FindParent only when none exists.
    /// </summary>
    private OrreryBody FindOrreryBody(Body body)
    {
        if (body == null)
        {
            return null;
        }

        var reference = orreryBodiesBySource.TryGetValue(body, out var directMatch)
            ? directMatch
            : RootBody.Search(candidate => candidate.SourceBody == body);
        if (reference == null && OrrerySourceBodyMetadata.IsSynthetic(body) && body.BodyId != 0)
        {
            reference = RootBody.Search(candidate =>
                candidate.IsSynthetic && candidate.BodyId == body.BodyId);
        }

        reference ??= RootBody.Search(body.Name);
        if (reference != null)
        {
            return reference;
        }

        var parentBody = FindParent(body);
        var distance = parentBody.FindDistanceTo(body);
        var result = new OrreryBody(body, distance, parentBody, this);

        // Only complain about suspicious values if the distance wasn't given
        if (!result.CelestialBody.GivenDistance.HasValue)
        {
            double maxDistance;

            if (parentBody.IsStar)
            {
                maxDistance = parentBody.CelestialBody.SolarMasses * 50000;
            }
            else
            {
                maxDistance = parentBody.CelestialBody.EarthMasses * 2;
            }

            if (!result.IsStar && !result.CelestialBody.OrbitalPeriodIsGiven)
            {
                result.CelestialBody.IsSuspiciousDistance = distance > maxDistance;
            }
        }

        return result;
    }

    /// <summary>
    /// Prefers the given DistanceToArrival, and the root's name gives 0. Otherwise a positive axis
    /// gives the root mean square of semi-major and semi-minor axes, scaled by 499.004, plus
    /// parentDistance; a=1 and e=0.6 give b=0.8 and about 451.9. Eccentricity is capped at 1.
    /// Failing that, mass and period give a distance; otherwise null.
    /// </summary>
    public double? CalculateDistance(Body body, double? parentDistance = default)
    {
        if (body.DistanceToArrival.HasValue)
        {
            return body.DistanceToArrival.Value;
        }

        if (body.Name == RootBody.Name)
        {
            return 0.0;
        }

        if (body.SemiMajorAxis is > 0)
        {
            var semiMajorAxis = body.SemiMajorAxis.Value;
            var eccentricity = Math.Min(1, body.OrbitalEccentricity.GetValueOrDefault());
            var semiMinorAxis = semiMajorAxis * Math.Sqrt(1 - eccentricity * eccentricity);
            var absoluteRadius = Math.Sqrt((semiMajorAxis * semiMajorAxis + semiMinorAxis * semiMinorAxis) / 2);
            var distancelightSeconds = absoluteRadius * 499.004;
            return distancelightSeconds + parentDistance.GetValueOrDefault();
        }

        // Kepler's third law gives r³ = G·M·T²/(4π²) with the period converted from days to
        // seconds; the cube root is divided by 299792458, and 20 root solar radii are added.
        if (body.EarthMasses > 0
            && body.OrbitalPeriod > 0
            && RootBody.CelestialBody.SolarMasses > 0)
        {
            const double G = 6.67408E-11;
            var bodyMass = body.EarthMasses.Value * 5.9722E+24;
            var mainMass = RootBody.CelestialBody.SolarMasses * 332946 * 5.9722E+24;
            var mass = bodyMass + mainMass;
            var orbitalPeriod = body.OrbitalPeriod.Value * 60 * 60 * 24;
            var distanceSqr = G * mass * orbitalPeriod * orbitalPeriod / (4 * Math.PI * Math.PI);
            var radius = Math.Pow(distanceSqr, 1 / 3.0);
            var mainRadius = RootBody.CelestialBody.SolarRadius * 20;
            var distance = mainRadius + radius / 299_792_458.0;

            return distance;
        }

        return null;
    }

    private int FindMainStarIndex()
    {
        // This is a hack, especially because we can run away with multiple skipped systems.
        // The whole reason for this is because Spansh simply sometimes contradicts the names.
        // "88-95 Geminorum A" is the real main star in that system, and our assumption only works halfway.
        // "88-95 Geminorum C A" will be the main star for us, at which point we must work backwards to find
        // that it's "B" in the Spansh sense.

        if (mainStarIndex >= 0)
        {
            return mainStarIndex;
        }

        // The index starts at 0 and changes only when the root's name is not star-style and other
        // stars exist; then a trailing capital sets it, so a root "Alpha AB C" gives 2.
        mainStarIndex = 0;

        var bodies = StarSystem.Bodies.Where(b => b.IsStar)
            .Where(b => !b.MainStar.GetValueOrDefault() && !IsStandardPlanetName(b.Name))
            .OrderBy(b => b.DistanceToArrival.GetValueOrDefault())
            .ThenBy(b => b.Name).ToArray();

        if (!StarRegex.IsMatch(RootBody.Name) && bodies.Length > 0)
        {
            var match = Regex.Match(RootBody.Name, " ([A-Z])$");
            if (match.Success)
            {
                var mainStarLetter = match.Groups[1].Value[0];
                mainStarIndex = mainStarLetter - 'A';
            }
        }

        return mainStarIndex;
    }

    /// <summary>
    /// The root gets the main-star index; other stars are ranked by distance then name, and
    /// positions at or after the main-star index shift up one to leave its slot free. Example: main
    /// index 1 and ordered stars X, Y give X 0 and Y 2. Non-stars and unknown stars give -1.
    /// </summary>
    public int FindStarIndex(OrreryBody star)
    {
        // This is yet another hack, building on top of the one above.
        if (star == null || !star.IsStar)
        {
            return -1;
        }

        var mainStarIndex = FindMainStarIndex();

        if (star == RootBody)
        {
            return mainStarIndex;
        }

        var bodies = StarSystem.Bodies.Where(b => b.IsStar)
            .Where(b => !b.MainStar.GetValueOrDefault() && !IsStandardPlanetName(b.Name))
            .OrderBy(b => b.DistanceToArrival.GetValueOrDefault())
            .ThenBy(b => b.Name).ToArray();

        for (var index = 0; index < bodies.Length; index++)
        {
            var body = bodies[index];
            if (body.Name == star.Name)
            {
                if (index < mainStarIndex)
                {
                    return index;
                }

                return index + 1;
            }
        }

        return -1;
    }

    public bool IsStandardPlanetName(string name)
    {
        return PlanetRegex.IsMatch(name);
    }

    /// <summary>
    /// The "Barycenter " prefix is case-sensitive and matches the names RenameBarycenter assigns.
    /// </summary>
    public bool IsStandardizedName(string name)
    {
        return StarRegex.IsMatch(name) || IsStandardPlanetName(name) ||
               name.StartsWith("Barycenter ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A one-dimensional gap along total arrival distance, not a spatial separation.
    /// </summary>
    public double CalculateDistanceBetween(OrreryBody minor, OrreryBody major)
    {
        ArgumentNullException.ThrowIfNull(minor);
        ArgumentNullException.ThrowIfNull(major);

        var diff = Math.Abs(major.TotalDistanceToArrival - minor.TotalDistanceToArrival);

        return diff;
    }

    /// <summary>
    /// Appends the node and all its descendants in pre-order.
    /// </summary>
    private void AddBodies(OrreryBody parent, List<OrreryBody> bodies)
    {
        if (parent == null)
        {
            return;
        }

        bodies.Add(parent);
        foreach (var child in parent.Children)
        {
            AddBodies(child, bodies);
        }
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as OrrerySystem);
    }

    /// <summary>
    /// Equal when the other instance has data and its StarSystem equals this one's, or when both
    /// systems are null.
    /// </summary>
    public bool Equals(OrrerySystem that)
    {
        return that != null && ((that.IsDataAvailable && that.StarSystem.Equals(StarSystem)) ||
                                (that.StarSystem == null && StarSystem == null));
    }

    public override int GetHashCode()
    {
        // Depends only on StarSystem, matching Equals; a null system gives 23 × 31 = 713.
        var hash = 23;
        hash *= 31 + (StarSystem?.GetHashCode() ?? 0);
        return hash;
    }
}
