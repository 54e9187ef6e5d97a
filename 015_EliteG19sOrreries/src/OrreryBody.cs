/*
 * Builds and holds one node of an orrery tree from a source body, linking it to a parent and
 * children and to the owning OrrerySystem. FindChildren grows the tree: it chooses candidate
 * bodies either by each body's first Parents entry or by name and distance heuristics, hands each
 * to the parent OrrerySystem.FindParent picks, and recurses through AddChild while removing used
 * bodies from the shared list. After a star's children are placed, it may regroup sibling planets
 * under the heaviest one when a sibling's gravity outweighs the current parent's. Mass and name
 * lookups are cached per node and cleared by RefreshFrom or the Invalidate methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using EDDBInfo.Models.Edsm;
using EDDBInfo.Models.Spansh;
using Body = EDDBInfo.Models.Spansh.Body;

namespace EliteG19s.Orreries;

public class OrreryBody
{
    /// <summary>
    /// Cached mass in kilograms including all descendants; zero means not yet computed, so Mass
    /// recomputes it on the next read.
    /// </summary>
    private double mass;

    public string Name { get; set; }

    public int? BodyId { get; private set; }
    /// <summary>
    /// Non-positive source ids are stored as zero.
    /// </summary>
    public long Id64 { get; private set; }
    public CelestialBody CelestialBody { get; }

    public OrreryBody Parent { get; set; }

    public List<OrreryBody> Children { get; private set; } = [];
    public OrrerySystem OrrerySystem { get; set; }
    public Body SourceBody { get; private set; }
    internal OrrerySourceBodyFingerprint SourceFingerprint { get; private set; }

    public bool IsSynthetic { get; }
    public bool IsStar => CelestialBody.IsStar;

    public bool IsMainStar { get; private set; }
    public bool IsBarycenter => CelestialBody.IsBarycenter;

    /// <summary>
    /// Barycenters add no depth: a body under a barycenter takes the barycenter's level. A root is
    /// 0, a planet of the root is 1, and a barycenter under that planet and its moons are all 2.
    /// </summary>
    public int Level => Parent != null && Parent.IsBarycenter
        ? Parent.Level
        : Parent?.Level + 1 ?? 0;

    public double TotalDistanceToArrival
    {
        get
        {
            var distance = CelestialBody.Distance;
            // Sums Distance up the parent chain, so a moon 2 ls from a planet that is 500 ls from
            // the root gives 502.
            return Parent != null ? distance + Parent.TotalDistanceToArrival : distance;
        }
    }

    public float ParentOrbitalInclination
    {
        get
        {
            // Sums the axial tilts of every ancestor, excluding this body's own tilt.
            return Parent != null ? Parent.ParentOrbitalInclination + Parent.CelestialBody.AxialTilt : 0f;
        }
    }

    /// <summary>
    /// Per-node name lookup cache for Search(string); it holds hits only.
    /// </summary>
    private readonly Dictionary<string, OrreryBody> searchCache = new();

    public double Mass
    {
        get
        {
            if (mass == 0)
            {
                if (CelestialBody.EarthMasses == 0)
                {
                    // With no Earth-mass value, solar masses are converted to Earth masses (332946
                    // per Sun) and then to kilograms.
                    mass = CelestialBody.SolarMasses * 332946 * 5.9722e+24;
                }
                else
                {
                    mass = CelestialBody.EarthMasses * 5.9722e+24;
                }
                // Children are added recursively, so the value covers the whole subtree; a mass
                // that stays zero is recomputed on every read.
                mass += Children.Sum(c => c.Mass);
            }

            return mass;
        }
    }

    public OrreryBody(Body body, double distance, OrreryBody parent, OrrerySystem system)
        : this(body, distance, parent, system, OrrerySourceBodyMetadata.IsSynthetic(body))
    {
    }

    internal OrreryBody(Body body, double distance, OrreryBody parent, OrrerySystem system, bool isSynthetic)
    {
        SourceBody = body;
        Name = body.Name;
        BodyId = body.BodyId;
        Id64 = body.Id64 > 0 ? body.Id64 : 0;
        IsMainStar = body.MainStar ?? false;
        // A body is synthetic if the caller says so or the metadata check finds it so.
        IsSynthetic = isSynthetic || OrrerySourceBodyMetadata.IsSynthetic(body);
        // Parent must be set before CelestialBody is built, because Level reads the parent chain.
        Parent = parent;
        CelestialBody = new CelestialBody(body, distance, Level);
        OrrerySystem = system;
        SourceFingerprint = OrrerySourceBodyFingerprint.Capture(body);

        // Attaching to the parent's Children here means constructing a node is enough to place it
        // in the tree.
        parent?.Children.Add(this);
    }

    /// <summary>
    /// Updates the data copied from a new source body while keeping Parent, Children and
    /// IsSynthetic.
    /// </summary>
    public void RefreshFrom(Body body, double distance)
    {
        ArgumentNullException.ThrowIfNull(body);

        SourceBody = body;
        Name = body.Name;
        BodyId = body.BodyId;
        Id64 = body.Id64 > 0 ? body.Id64 : 0;
        IsMainStar = body.MainStar ?? false;
        CelestialBody.RefreshFrom(body, distance, Level);
        SourceFingerprint = OrrerySourceBodyFingerprint.Capture(body);
        searchCache.Clear();
    }

    internal bool HasSameSourceContent(Body body)
    {
        // True when a fingerprint of the given body equals the one taken at construction or the
        // last refresh.
        return SourceFingerprint == OrrerySourceBodyFingerprint.Capture(body);
    }

    /// <summary>
    /// Clears cached mass and search results for this node and its whole subtree.
    /// </summary>
    internal void InvalidateDerivedState()
    {
        InvalidateLocalDerivedState();

        foreach (var child in Children)
        {
            child.InvalidateDerivedState();
        }
    }

    internal void InvalidateLocalDerivedState()
    {
        mass = 0;
        searchCache.Clear();
    }

    /// <summary>
    /// Returns false only for a null or empty list; otherwise places children and removes them from
    /// availableBodies, which is shared and mutated across the whole recursion.
    /// </summary>
    public bool FindChildren(List<Body> availableBodies, bool isParented)
    {
        if (availableBodies == null || !availableBodies.Any())
        {
            return false;
        }

        var maxDistance = CalculateMaxDistance();

        List<Body> myKids;
        if (isParented)
        {
            // Parented mode: a body is our child when its nearest listed parent has our BodyId.
            myKids = availableBodies.Where(b => b.Parents?.FirstOrDefault()?.BodyId == BodyId).ToList();
        }
        else
        {
            // Name mode: anything whose name extends ours, such as "X 1" under "X".
            myKids = availableBodies.Where(b => b.Name != Name && b.Name.StartsWith(Name, StringComparison.Ordinal)).ToList();

            if (IsStar && !OrrerySystem.IsStandardPlanetName(Name))
            {
                var thisStarIndex = OrrerySystem.FindStarIndex(this);

                if (thisStarIndex >= 0)
                {
                    // Star index 0 maps to 'A', 1 to 'B', so a non-standard star name is also
                    // matched by the "<system> <letter>" prefix.
                    var thisStarLetter = (char)(thisStarIndex + 65);
                    var standardizedName = $"{OrrerySystem.StarSystem.Name} {thisStarLetter}";
                    if (Name != standardizedName)
                    {
                        myKids.AddRange(availableBodies.Where(b => b.Name.StartsWith(standardizedName, StringComparison.Ordinal)));
                    }
                }
            }

            var mass = CelestialBody.EarthMasses;

            // Adds bodies whose computed distance lies within maxDistance of our total arrival
            // distance and whose estimated mass is below our Earth masses.
            var upcomingParents = availableBodies
                .Select(b => new { b, bodyDistance = OrrerySystem.CalculateDistance(b, TotalDistanceToArrival) })
                .Where(b => b.bodyDistance != null && CalculateMass(b.b, Level + 1) < mass)
                .Select(b => new { b, d = Math.Abs(b.bodyDistance.Value - TotalDistanceToArrival) })
                .Where(b => b.d < maxDistance)
                .Select(b => b.b.b);

            myKids.AddRange(upcomingParents);

            if (Parent == null)
            {
                // We're a star
                // Add any orphaned stars without barycenters as our children so we close space off

                var orphanStars = availableBodies.Where(b => b.IsStar && b.MainStar != false && !OrrerySystem.IsStandardPlanetName(b.Name));

                myKids.AddRange(orphanStars);
            }
        }

        // Several rules above can select the same body, so duplicates are dropped before
        // placement, then the list is sorted ordinally for a stable order.
        myKids = myKids.Distinct().ToList();

        myKids.Sort((b1, b2) => string.CompareOrdinal(b1.Name, b2.Name));

        foreach (Body kid in myKids)
        {
            // Earlier iterations may already have consumed a body through recursion, so each is
            // rechecked against the shared list.
            if (!availableBodies.Contains(kid) || Name == kid.Name)
            {
                continue;
            }

            // The final parent may be another node, in which case that node's own max distance is
            // used.
            var parent = OrrerySystem.FindParent(kid);

            if (parent.Children.Any(c => c.Name == kid.Name))
            {
                // Body is already a child of that parent, no need to add a dupe
                availableBodies.Remove(kid);
                continue;
            }

            if (parent == this)
            {
                AddChild(kid, availableBodies, maxDistance, isParented);
            }
            else
            {
                parent.AddChild(kid, availableBodies, parent.CalculateMaxDistance(), isParented);
            }
        }

        var movedChildren = new List<OrreryBody>();

        if (Children.Any())
        {
            // Suspicious distances are rescaled so the largest maps onto the largest normal one:
            // suspicious 50 and 100 with a normal maximum of 20 become 10 and 20.
            var biggestDistance = Children.Max(b => b.CelestialBody.IsSuspiciousDistance ? 0 : b.CelestialBody.Distance);
            var biggestSuspiciousDistance = Children.Max(b => b.CelestialBody.IsSuspiciousDistance ? b.CelestialBody.Distance : 0);

            if (biggestSuspiciousDistance > 0 && biggestDistance > 0)
            {
                foreach (var kid in Children.Where(k => k.CelestialBody.IsSuspiciousDistance))
                {
                    var distance = (kid.CelestialBody.Distance / biggestSuspiciousDistance) * biggestDistance;

                    kid.CelestialBody.Distance = distance;
                }
            }

            // Regrouping runs only for stars built from names, because parented data already gives
            // the hierarchy.
            if (IsStar && !isParented)
            {
                // Find influence of any standardly named planet or siblings on every other
                foreach (var child in Children.Where(c => OrrerySystem.IsStandardPlanetName(c.Name)))
                {
                    if (movedChildren.Contains(child))
                    {
                        continue;
                    }

                    // For every other child, compare the pull of its current parent with the pull
                    // of this candidate planet.
                    var influenceOnChildren = Children.Except(movedChildren)
                        .Where(b => b != child)
                        .Select(b => new { b, currentF = b.Parent.CalculateGravitationalInfluence(b) })
                        .Select(b => new { b, thisF = child.CalculateGravitationalInfluence(b.b) })
                        .Select(b => new { Body = b.b.b, CurrentF = b.b.currentF, ThisF = b.thisF })
                        .ToList();

                    var otherInfluencings = influenceOnChildren
                        .Where(t => (int)Math.Log10(t.ThisF) > (int)Math.Log10(t.CurrentF))
                        .Where(t => t.Body.IsSiblingOf(child))
                        .OrderBy(t => t.Body.Name)
                        .Select(t => t.Body)
                        .ToList();

                    // With exactly one such sibling, the pair is merged only when their semi-major
                    // axes match within 1e-6, the heavier taking the lighter as its child.
                    if (otherInfluencings.Count == 1 && child.CelestialBody.SemiMajorAxis > 0)
                    {
                        if (!(Math.Abs((otherInfluencings[0].CelestialBody.SemiMajorAxis ?? 0) - child.CelestialBody.SemiMajorAxis.Value) < 0.000001))
                        {
                            continue;
                        }

                        var childIsNearestTwin = child.CelestialBody.EarthMasses > otherInfluencings[0].CelestialBody.EarthMasses;

                        var twin = childIsNearestTwin ? child : otherInfluencings[0];
                        var star = childIsNearestTwin ? otherInfluencings[0] : child;

                        star.Parent = twin;
                        twin.Children.Add(star);
                        // Removal from this node's Children is deferred until after the loop
                        // because Children is being enumerated.
                        movedChildren.Add(star);
                        continue;
                    }

                    if (otherInfluencings.Count > 0)
                    {
                        // With several dominated siblings, the heaviest of them plus this planet
                        // becomes parent of the rest.
                        otherInfluencings.Add(child);

                        var biggestMass = otherInfluencings.Max(b => b.CelestialBody.EarthMasses);

                        var biggestTwin = otherInfluencings.First(b => b.CelestialBody.EarthMasses == biggestMass);

                        var otherTwins = otherInfluencings.Where(b => b != biggestTwin);

                        foreach (var twin in otherTwins)
                        {
                            // The absolute distance is captured before reparenting so it can be
                            // rebased on the new parent.
                            var distance = twin.CelestialBody.Distance + twin.Parent.TotalDistanceToArrival;

                            twin.Parent = biggestTwin;

                            if (twin.CelestialBody.GivenDistance != null)
                            {
                                twin.CelestialBody.Distance = Math.Abs(twin.Parent.TotalDistanceToArrival - twin.CelestialBody.GivenDistance.Value);
                            }
                            else
                            {
                                twin.CelestialBody.Distance = Math.Abs(twin.Parent.TotalDistanceToArrival - distance);
                            }

                            twin.Parent.Children.Add(twin);
                            movedChildren.Add(twin);
                        }
                    }
                }
            }
        }

        // Apply the deferred removals, then drop every body that now has a node, by name, from the
        // shared list.
        movedChildren.ForEach(c => Children.Remove(c));
        availableBodies.RemoveAll(b => Children.Any(c => c.Name == b.Name) || movedChildren.Any(c => c.Name == b.Name));
        return true;
    }

    /// <summary>
    /// Recomputes the period with Kepler's third law, T = sqrt(4π²a³ / G(M+m)), for bodies whose
    /// period was not given; the root is skipped.
    /// </summary>
    public void CalculateOrbitalPeriod()
    {
        if (this.Parent == null || this.CelestialBody.OrbitalPeriodIsGiven)
        {
            return;
        }

        if (this.CelestialBody.IsBarycenter && this.CelestialBody.OrbitalPeriod > 0.00069444444)
        {
            return; // Barycenter orbits are mostly accurate enough, keep system number
        }

        // Distance is in light seconds; multiplying by the speed of light gives metres.
        var distanceMeters = this.CelestialBody.Distance * 2.99792458e8;
        var totalMass = this.Mass + this.Parent.Mass;

        var gmu = 6.67408e-11 * totalMass; // standard gravitational parameter calcs
        var denominator = 4 * Math.PI * Math.PI;
        var numerator = denominator * Math.Pow(distanceMeters, 3);
        // This is T² in seconds squared; the square root follows.
        var orbitalPeriodSeconds = numerator / gmu;

        var orbitalPeriodSqrt = Math.Sqrt(orbitalPeriodSeconds);

        double orbitalPeriodDays = orbitalPeriodSqrt / 86400;

        if (double.IsNaN(orbitalPeriodDays) || double.IsInfinity(orbitalPeriodDays))
        {
            // Falling back to the existing period makes the difference zero, so nothing changes.
            orbitalPeriodDays = this.CelestialBody.OrbitalPeriod;
        }

        var period = Math.Abs(orbitalPeriodDays - this.CelestialBody.OrbitalPeriod);

        // The existing period is replaced only when the result exceeds 0.1 days and differs from
        // it by more than 10%.
        if (orbitalPeriodDays > 0.1 && period > 0.1 * this.CelestialBody.OrbitalPeriod)
        {
            this.CelestialBody.OrbitalPeriod = orbitalPeriodDays;
        }
    }

    private bool IsSiblingOf(OrreryBody sibling)
    {
        if (sibling == null)
        {
            return false;
        }

        // Two bodies are siblings when their name-derived parent paths match exactly.
        var thisParentGroups = GetParentGroups();
        var siblingParentGroups = sibling.GetParentGroups();

        return thisParentGroups.SequenceEqual(siblingParentGroups);
    }

    private string[] GetParentGroups()
    {
        var match = OrrerySystem.PlanetRegex.Match(Name);

        if (match.Success)
        {
            // Drops the whole-match group, then trailing blank groups and the last non-blank one,
            // leaving the parent path: groups [A, 1, a, ""] yield [A, 1].
            var matchingGroups = match.Groups.Cast<Group>().Select(g => g.Value).Skip(1);
            var nonWhitespaceGroups = matchingGroups.Reverse().SkipWhile(string.IsNullOrWhiteSpace).Skip(1);
            matchingGroups = nonWhitespaceGroups.Reverse();
            return matchingGroups.ToArray();
        }

        return [];
    }

    /// <summary>
    /// Estimated mass in Earth masses: given Earth masses, else solar masses × 332946, else
    /// 10^-(level-1), so 1 at level 1, 0.1 at level 2, 0.01 at level 3.
    /// </summary>
    private static double CalculateMass(Body body, int level)
    {
        var nonTerrestrialDefault = (float)Math.Pow(10, -(level - 1));

        return body.EarthMasses ?? (body.SolarMasses != null ? body.SolarMasses.Value * 332946 : nonTerrestrialDefault);
    }

    private void AddChild(Body kid, List<Body> availableBodies, double maxDistance, bool isParented)
    {
        var distance = FindDistanceTo(kid);
        var orreryKid = new OrreryBody(kid, distance, this, OrrerySystem);

        if (!kid.IsStar && !isParented)
        {
            // Only non-star bodies in name mode are flagged when farther than maxDistance;
            // FindChildren later rescales the flagged distances.
            orreryKid.CelestialBody.IsSuspiciousDistance = distance > maxDistance;
        }

        // The body is removed before recursing so deeper calls cannot claim it again.
        availableBodies.Remove(kid);
        orreryKid.FindChildren(availableBodies, isParented);
    }

    public double FindDistanceTo(Body kid)
    {
        double result;

        if (kid.SemiMajorAxis != null && kid.SemiMajorAxis > 0)
        {
            var sma = kid.SemiMajorAxis.Value;
            // Eccentricity is capped at 1 so the square root stays real.
            var eccentricity = Math.Min(1.0, kid.OrbitalEccentricity ?? 0);
            var focalLength = sma * Math.Sqrt(1 - eccentricity * eccentricity);
            var rms = Math.Sqrt(((sma * sma) + (focalLength * focalLength)) / 2);
            // Uses the root mean square of the semi-major and semi-minor axes, converted from AU
            // to light seconds: a = 1, e = 0 gives 499.004 ls.
            result = rms * 499.004;
        }
        else if (CelestialBody.GivenDistance != null)
        {
            var distance = OrrerySystem.CalculateDistance(kid, CelestialBody.GivenDistance);

            result = distance.HasValue ? Math.Abs(distance.Value - CelestialBody.GivenDistance.Value) : 0;
        }
        else if (Level < 2)
        {
            // Near the top of the tree, falls back to the gap between arrival distances.
            result = Math.Abs((kid.DistanceToArrival ?? 0) - TotalDistanceToArrival);
        }
        else
        {
            // Deeper bodies with no orbit data are placed just beyond our total arrival distance.
            result = TotalDistanceToArrival + 1;
        }

        return result;
    }

    public OrreryOrbitalState CalculateOrbitalStateAt(DateTime nowUtc)
    {
        return OrreryOrbitCalculator.Calculate(this, nowUtc);
    }

    public OrreryPosition CalculatePositionAt(DateTime nowUtc)
    {
        return CalculateOrbitalStateAt(nowUtc).AbsolutePosition;
    }

    public double CalculateMaxDistance()
    {
        if (IsStar)
        {
            // Stars reach solarMasses × 100000 light seconds.
            return CelestialBody.SolarMasses * 100_000;
        }

        double modifier = Math.Max(0.00001, CelestialBody.EarthMasses);
        // The result simplifies to 0.1 + 2 × EarthMasses, with a floor of 0.10002: one Earth mass
        // gives 2.1.
        var maxModifier = 0.1 / modifier + 2;

        return modifier * maxModifier;
    }

    /// <summary>
    /// Newtonian attraction between this body and the other's whole subtree, using the gap between
    /// their arrival distances in metres; equal distances make the denominator zero and the result
    /// infinite.
    /// </summary>
    public double CalculateGravitationalInfluence(OrreryBody other)
    {
        var thisMass = CelestialBody.EarthMasses * 5.9722e24;
        var otherMass = other.CalculateTotalMass();

        var currentDistance = (CelestialBody.GivenDistance ?? TotalDistanceToArrival) * 299_792_458;
        var otherDistance = (other.CelestialBody.GivenDistance ?? other.TotalDistanceToArrival) * 299_792_458;

        var distance = Math.Pow(currentDistance - otherDistance, 2);

        var result = (6.67408E-11 * thisMass * otherMass) / distance;

        return result;
    }

    public double CalculateGravitationalInfluence(Body other)
    {
        var thisMass = CelestialBody.EarthMasses * 5.9722e24;
        // Solar and Earth masses are summed in Earth masses, then converted to kilograms.
        var otherMass = ((other.SolarMasses ?? 0) * 332946 + (other.EarthMasses ?? 0)) * 5.9722e24;

        var currentDistance = (CelestialBody.GivenDistance ?? TotalDistanceToArrival) * 299_792_458;
        var otherDistance = (other.DistanceToArrival ?? 0) * 299_792_458;

        var distance = Math.Pow(currentDistance - otherDistance, 2);

        var result = (6.67408E-11 * thisMass * otherMass) / distance;

        return result;
    }

    /// <summary>
    /// The exclusion applies only at this level; nested calls do not pass it on.
    /// </summary>
    private double CalculateTotalMass(OrreryBody bodyToExclude = null)
    {
        var totalMass = CelestialBody.EarthMasses * 5.9722e24;

        foreach (var child in Children)
        {
            if (child != bodyToExclude)
            {
                totalMass += child.CalculateTotalMass();
            }
        }

        return totalMass;
    }

    /// <summary>
    /// Searches recursively for a body with the given predicate
    /// </summary>
    /// <param name="predicate">The matching predicate in the format `body => bool`</param>
    public OrreryBody Search(Func<OrreryBody, bool> predicate)
    {
        if (predicate(this))
        {
            return this;
        }

        foreach (var child in Children)
        {
            var found = child.Search(predicate);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first lookup by exact name, caching hits at every node along the path; misses are not
    /// cached and walk the subtree again.
    /// </summary>
    public OrreryBody Search(string name)
    {
        if (!searchCache.TryGetValue(name, out var found))
        {
            // Try to find it
            if (Name == name)
            {
                found = this;
            }
            else
            {
                // Not us, search children
                foreach (var child in Children)
                {
                    var childResult = child.Search(name);
                    if (childResult != null)
                    {
                        found = childResult;
                        break;
                    }
                }
            }

            if (found != null)
            {
                searchCache[name] = found;
            }
        }

        return found;
    }

    public override string ToString()
    {
        return $"{Name} - {CelestialBody.Distance:N4}ls - {CelestialBody.OrbitalPeriod} days";
    }

    /// <summary>
    /// In builds without DEBUG, calls to this method are removed.
    /// </summary>
    [Conditional("DEBUG")]
    public void PrettyPrint()
    {
        Debug.WriteLine(PrettyPrint(string.Empty));
    }

    private string PrettyPrint(string indent)
    {
        string text = indent + "+-+ " + this + Environment.NewLine;

        foreach (var child in Children)
        {
            text += child.PrettyPrint(indent + "  |");
        }

        return text;
    }

    public override bool Equals(object obj)
    {
        return this.Equals(obj as OrreryBody);
    }

    public bool Equals(OrreryBody that)
    {
        // Bodies are equal when they belong to equal systems and have ordinally equal names.
        return that != null
            && that.OrrerySystem.Equals(OrrerySystem)
            && that.Name.Equals(Name, StringComparison.Ordinal);
    }

    public override int GetHashCode()
    {
        var hash = 23;
        // Only the name feeds the hash, which stays consistent with Equals because equal bodies
        // share a name.
        hash *= 31 + GetStableHashCode(Name ?? string.Empty);
        return hash;
    }

    /// <summary>
    /// A deterministic string hash, since string.GetHashCode can vary between process runs;
    /// unchecked lets it wrap on overflow.
    /// </summary>
    private static int GetStableHashCode(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        unchecked
        {
            var hash = 23;
            foreach (var character in value)
            {
                hash = hash * 31 + character;
            }

            return hash;
        }
    }
}
