/*
 * Turns a Spansh star system's flat body list into a tree of OrreryBody nodes for drawing an
 * orrery, and answers lookups against both the raw bodies and the built tree. The constructor runs
 * a fixed sequence: FindMainStar picks or builds the root, FindBodies attaches the other bodies
 * using recorded orbital parents, name patterns, relative gravity and distance heuristics,
 * PostProcessBinaryPairs folds lopsided barycentres and lifts the main star to the root, and
 * orbital periods are then recalculated top-down. Construction adds synthetic barycentres to the
 * system's body list and rewrites raw DistanceToArrival, AxialTilt and Parents values, so the
 * StarSystem passed in is changed in place. Once the tree is final, identity indexes by Id64,
 * BodyId and trimmed name are built so FindRawBody and FindModelBody can resolve identities,
 * answering null when a key is ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using EDDBInfo.Models.Edsm;

namespace EliteG19s.Orreries
{
    /// <summary>
    /// The identity indexes are built once, at the end of construction, yet public calls such as
    /// FindParent can still add nodes through FindOrreryBody afterwards, and those later nodes are
    /// not indexed.
    /// </summary>
    public class OrrerySystem
    {
        /// <summary>
        /// Heavier-to-lighter mass ratio at or above which a barycentre with two plain children of
        /// the same kind is folded into its heavier child; for example stars of 1 and 0.005 solar
        /// masses have a ratio of 200 and are folded.
        /// </summary>
        private const double FlattenMassRatioThreshold = 100.0;
        /// <summary>
        /// Fallback root source for an instance built without a system: a main star with unit
        /// radius and period and an empty name, shared by every such instance because it is static.
        /// </summary>
        private static readonly EDDBInfo.Models.Spansh.Body DummyBody = new EDDBInfo.Models.Spansh.Body()
        {
            Name = string.Empty,
            SolarRadius = 1.0,
            OrbitalPeriod = 1.0,
            Type = "Star",
            MainStar = true
        };
        /// <summary>
        /// Shared instance with no star system: it holds only the fallback root, no name patterns
        /// and no MainStar, and equals any other instance whose StarSystem is also null.
        /// </summary>
        public static readonly OrrerySystem EMPTY = new OrrerySystem(null);
        /// <summary>
        /// Every non-null body of the system list, compared by reference, so FindRawBody can return
        /// a body it is handed unchanged when it is the very object from the list.
        /// </summary>
        private readonly HashSet<EDDBInfo.Models.Spansh.Body> indexedRawBodies = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Raw indexes keep lists because keys can repeat; a lookup that finds more than one entry
        /// under an Id64 or a name answers null instead of picking one. Only positive Id64 values
        /// and non-zero BodyId values are stored.
        /// </summary>
        private readonly Dictionary<long, List<EDDBInfo.Models.Spansh.Body>> rawBodiesById64 = new();
        private readonly Dictionary<int, List<EDDBInfo.Models.Spansh.Body>> rawBodiesByBodyId = new();
        private readonly Dictionary<string, List<EDDBInfo.Models.Spansh.Body>> rawBodiesByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each raw source object to the tree node built from it; when two nodes share a
        /// source, the first one reached in a pre-order walk from the root is kept.
        /// </summary>
        private readonly Dictionary<EDDBInfo.Models.Spansh.Body, OrreryBody> orreryBodiesBySource = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Same three keys as the raw indexes but over the finished tree, so nodes whose source is
        /// not in the system list, such as placeholders made by FindOrreryBody, can still be found.
        /// </summary>
        private readonly Dictionary<long, List<OrreryBody>> modelBodiesById64 = new();
        private readonly Dictionary<int, List<OrreryBody>> modelBodiesByBodyId = new();
        private readonly Dictionary<string, List<OrreryBody>> modelBodiesByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Captured from StarSystem as the last step of construction, after tree building has
        /// rewritten its bodies.
        /// </summary>
        internal OrreryModelIdentity ModelIdentity { get; private set; } = OrreryModelIdentity.Empty;
        /// <summary>
        /// Set by FindMainStar and replaced when FlattenBarycenters folds a root barycentre or
        /// PromoteMainStar lifts the main star.
        /// </summary>
        public OrreryBody RootBody { get; private set; }
        /// <summary>
        /// Stays null for an instance without a system; otherwise the first node found with
        /// IsMainStar, falling back to the root.
        /// </summary>
        public OrreryBody MainStar { get; private set; }
        public EDDBInfo.Models.Spansh.StarSystem StarSystem { get; private set; }
        /// <summary>
        /// True when the root looks usable: a named root counts if it has children or a subtype, a
        /// childless root without a subtype counts only when its celestial body has type Star, and
        /// an unnamed root counts only if some child is named.
        /// </summary>
        public bool IsDataAvailable
        {
            get
            {
                // Check if the root body appears to be valid
                if (RootBody == null)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(RootBody.Name))
                {
                    // Lone stars have no children and no celestial body for detailed information. 
                    if (string.IsNullOrEmpty(RootBody.CelestialBody?.SubType) && RootBody.Children.Any() == false)
                    {
                        return RootBody.CelestialBody?.Type == "Star";
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    // Some systems, such as Sol, have their main star as the only child.
                    if (RootBody.Children.Any(c => !string.IsNullOrEmpty(c.Name)))
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        /// <summary>
        /// Matches the system name, then an optional letter block, a required number and up to
        /// three more parts; IgnoreCase lets each letter class accept both cases. For system Sol,
        /// "Sol 3 a" captures Sol, an empty letter block, "3 " and a.
        /// </summary>
        internal Regex PlanetRegex { get; private set; }
        /// <summary>
        /// Matches the bare system name or the name plus whitespace and a letter block; group 1 is
        /// the system name and group 3 the letters, empty for the bare name. "Sol A" and "Sol AB"
        /// match, "Sol 3" does not.
        /// </summary>
        internal Regex StarRegex { get; private set; }
        /// <summary>
        /// Axial tilt of the root's source body, read before FindMainStar sets that tilt to zero; 0
        /// when the source gives none.
        /// </summary>
        public double MainAxisTilt { get; private set; }
        /// <summary>
        /// Cache for FindMainStarIndex; -1 means not yet computed.
        /// </summary>
        private int mainStarIndex = -1;

        /// <summary>
        /// The order of the steps matters: the name patterns must exist before FindBodies and
        /// FindParent parse names, FindMainStar must set RootBody before bodies are attached,
        /// flattening moves distances before periods are recalculated, and indexes are built only
        /// after the tree stops changing.
        /// </summary>
        public OrrerySystem(EDDBInfo.Models.Spansh.StarSystem system)
        {
            StarSystem = system;
            if (system == null)
            {
                // Without a system the tree is just the fallback root at distance 0, and both name
                // patterns stay null.
                RootBody = new OrreryBody(DummyBody, 0, null, this);
            }
            else
            {
                // The system name is escaped so any regex characters in it are matched literally.
                PlanetRegex = new Regex($"^({Regex.Escape(StarSystem.Name)})\\s+([A-Z]+\\s*)?([0-9]+\\s*)([a-z]+\\s*)?([0-9a-z]+\\s*)?([0-9a-z]+\\s*)?$", RegexOptions.IgnoreCase);
                StarRegex = new Regex($"^({Regex.Escape(StarSystem.Name)})(\\s+([A-Z]+\\s*))?$", RegexOptions.IgnoreCase);

                FindMainStar(system);
                FindBodies();
                PostProcessBinaryPairs();
                RecalculateOrbitalPeriods(RootBody);

                // Find and cache the main star after all bodies are in place
                MainStar = RootBody.Search(b => b.IsMainStar) ?? RootBody;
            }

            // Runs for the system-less instance too, where only the fallback root is indexed.
            BuildIdentityIndexes();
            ModelIdentity = OrreryModelIdentity.Capture(StarSystem);
        }

        /// <summary>
        /// Pre-order: each body's period is recalculated before its children's, and this runs after
        /// flattening so moved distances and cleared OrbitalPeriodIsGiven flags are taken into
        /// account.
        /// </summary>
        private void RecalculateOrbitalPeriods(OrreryBody body)
        {
            body.CalculateOrbitalPeriod();
            body.Children.ForEach(b => RecalculateOrbitalPeriods(b));
        }

        #region Post-processing: isolated binary flattening

        /// <summary>
        /// Collapses barycentres holding two bodies of very different mass into the heavier body
        /// with the lighter one as its child, then promotes the main star to the root.
        /// </summary>
        private void PostProcessBinaryPairs()
        {
            // Holds primaries produced by a fold; a barycentre that has such a primary as a child
            // is not folded again, so one fold never nests inside another.
            HashSet<OrreryBody> collapsedBarycentres = new();
            FlattenBarycenters(RootBody, collapsedBarycentres);
            PromoteMainStar();
        }

        /// <summary>
        /// Post-order: children are handled first, so a barycentre is examined only after its
        /// subtree has reached its final shape.
        /// </summary>
        private void FlattenBarycenters(OrreryBody body, HashSet<OrreryBody> collapsedBarycentres)
        {
            // Iterates a copy because a child's recursive call can overwrite that child's slot in
            // this same list, which would invalidate an enumerator over the live list.
            foreach (OrreryBody child in body.Children.ToList())
            {
                FlattenBarycenters(child, collapsedBarycentres);
            }
            if (!body.IsBarycenter)
            {
                return;
            }

            // Two children of the same kind whose masses differ by the threshold ratio or more
            // are treated as a body with its companion.
            if (body.Children.Count == 2
                && !body.Children[0].IsBarycenter
                && !body.Children[1].IsBarycenter
                && !collapsedBarycentres.Contains(body.Children[0])
                && !collapsedBarycentres.Contains(body.Children[1])
                && body.Children[0].IsStar == body.Children[1].IsStar
                && Math.Max(GetMass(body.Children[0]), GetMass(body.Children[1]))
                        / Math.Min(GetMass(body.Children[0]), GetMass(body.Children[1]))
                    >= FlattenMassRatioThreshold)
            {
                OrreryBody first = body.Children[0];
                OrreryBody second = body.Children[1];

                OrreryBody primary;
                OrreryBody secondary;
                // The main star always becomes the primary; otherwise the heavier child does, on
                // equal mass the child nearer the barycentre, and on an exact tie the first child.
                if (first.IsMainStar || (!second.IsMainStar && (
                    GetMass(first) > GetMass(second)
                    || (GetMass(first) == GetMass(second)
                        && first.CelestialBody.Distance <= second.CelestialBody.Distance))))
                {
                    primary = first;
                    secondary = second;
                }
                else
                {
                    primary = second;
                    secondary = first;
                }

                // The primary takes the barycentre's distance, the secondary the sum of both
                // distances to the barycentre.
                double primaryParentDistance = primary.CelestialBody.Distance;
                double secondaryParentDistance = secondary.CelestialBody.Distance;

                // Example: a barycentre at 1000 with the primary 2 and the secondary 300 from it
                // leaves the primary at 1000 and the secondary at 302.
                primary.CelestialBody.Distance = body.CelestialBody.Distance;
                secondary.CelestialBody.Distance = primaryParentDistance + secondaryParentDistance;
                // The primary now takes the barycentre's orbit, so its period is marked as not
                // given ahead of RecalculateOrbitalPeriods.
                primary.CelestialBody.OrbitalPeriodIsGiven = false;

                // The barycentre is emptied and dropped: the secondary becomes the primary's child
                // and the primary takes over the barycentre's parent.
                body.Children.Clear();
                primary.Children.Add(secondary);
                secondary.Parent = primary;
                primary.Parent = body.Parent;

                if (body.Parent != null)
                {
                    // Replacing in place keeps the primary at the barycentre's position among its
                    // siblings; if the barycentre is absent from its parent's list, the primary is
                    // appended instead.
                    int index = body.Parent.Children.IndexOf(body);
                    if (index >= 0)
                    {
                        body.Parent.Children[index] = primary;
                    }
                    else
                    {
                        body.Parent.Children.Add(primary);
                    }
                }
                else
                {
                    // A folded root barycentre hands the root over to its primary.
                    RootBody = primary;
                }

                collapsedBarycentres.Add(primary);
                return;
            }

            // A barycentre left standing is renamed with the Barycenter prefix that
            // IsStandardizedName recognises, replacing whatever name it had.
            if (body.BodyId.HasValue)
            {
                body.Name = $"Barycenter {body.BodyId.Value}";
            }
        }

        /// <summary>
        /// Mass in Earth masses, counting 332946 per solar mass; 0.5 solar masses plus 10 Earth
        /// masses gives 166483.
        /// </summary>
        private static double GetMass(OrreryBody body)
        {
            return body.CelestialBody.SolarMasses * 332946.0 + body.CelestialBody.EarthMasses;
        }

        /// <summary>
        /// When the root is a barycentre, make the main star the root and move every sibling
        /// along its chain of parents under the star.
        /// </summary>
        private void PromoteMainStar()
        {
            // Only a barycentre root is replaced; a star or planet root stays where it is.
            if (!RootBody.IsBarycenter)
            {
                return;
            }

            OrreryBody star = RootBody.Search(b => b.IsMainStar);
            if (star == null)
            {
                return;
            }

            // star → ... → root, in parent order
            List<OrreryBody> chain = new();
            // Example: root R holds B and P, and B holds the star S and C. The chain is S, B, R;
            // at B the sibling C moves under S, at R the sibling P does, and S becomes the root.
            // The emptied barycentres drop out of the tree, and moved bodies keep their distances.
            for (OrreryBody node = star; node != null; node = node.Parent)
            {
                chain.Add(node);
            }

            for (int i = 1; i < chain.Count; i++)
            {
                OrreryBody parent = chain[i];
                OrreryBody previous = chain[i - 1];

                foreach (OrreryBody sibling in parent.Children.ToList())
                {
                    // The link leading down to the star stays put, since it is either the star
                    // itself or one of the barycentres being discarded.
                    if (ReferenceEquals(sibling, previous))
                    {
                        continue;
                    }

                    parent.Children.Remove(sibling);
                    star.Children.Add(sibling);
                    sibling.Parent = star;
                }
            }

            // Clearing the parent detaches the star from the discarded chain so it can stand as
            // the root.
            star.Parent = null;
            RootBody = star;
        }
        #endregion
        #region Building up the tree

        /// <summary>
        /// Chooses the root source in turn by BodyId 0, by the MainStar flag and by FindMainBody.
        /// When the chosen body has parent references, the root becomes a body for the last
        /// reference in its chain, synthesised if it is missing, and arrival distances are shifted
        /// to match.
        /// </summary>
        private void FindMainStar(EDDBInfo.Models.Spansh.StarSystem system)
        {
            var mainBody = system.Bodies.FirstOrDefault(b => b.BodyId == 0);
            if (mainBody == null)
            {
                mainBody = system.Bodies.FirstOrDefault(b => b.MainStar == true);
            }
            if (mainBody == null)
            {
                mainBody = FindMainBody(system);
            }

            if (mainBody == null)
            {
                // The minute we have systems with no body at all in them, we
                // need to create a fake body to hold the star in.
                var dummyStar = new EDDBInfo.Models.Spansh.Body
                {
                    Name = system.Name,
                    SolarRadius = 1.0,
                    OrbitalPeriod = 1.0,
                    Type = "Star",
                    MainStar = true
                };
                RootBody = new OrreryBody(dummyStar, 0, null, this);
                return;
            }

            if (mainBody.Parents != null && mainBody.Parents.Any())
            {
                // Rebase everything down to a new barycentre
                EDDBInfo.Models.Spansh.Body ancestor = null;
                // Each reference is resolved in turn and ancestor keeps only the latest result, so
                // the last reference in the chain decides the root.
                var ancestorRefs = mainBody.Parents.ToArray();
                for (int i = 0; i < ancestorRefs.Length; i++)
                {
                    var ancestorRef = ancestorRefs[i];
                    ancestor = system.Bodies.FirstOrDefault(b => b.BodyId == ancestorRef.BodyId);
                    // A missing barycentre with a positive id is synthesised from this reference
                    // upward; a missing one with id 0 becomes an unnamed root barycentre.
                    if (ancestor == null && ancestorRef.Null > 0)
                    {
                        // We didn't find a barycentre for this
                        ancestor = CreateBarycenter(system, ancestorRefs.Skip(i));
                    }
                    else if (ancestor == null && ancestorRef.Null == 0)
                    {
                        // Main unnamed barycentre
                        ancestor = new EDDBInfo.Models.Spansh.Body
                        {
                            BodyId = 0,
                            Name = $"(Barycentre) {system.Name}",
                            Type = "Null",
                            System = system,
                            DistanceToArrival = 0,
                            Parents = new List<Parent>()
                        };
                        // Added to the body list so later BodyId lookups find it and the distance
                        // shift below includes it.
                        system.Bodies.Add(ancestor);
                    }
                }

                // Update the distances
                if (ancestor != null)
                {
                    // Add the distance of the body to the distance of the barycentre node away from arrival
                    double baryDistance = mainBody.SemiMajorAxis.GetValueOrDefault() * 499.004;
                    foreach (var body in system.Bodies)
                    {
                        // The main body is set to that offset, bodies naming it as a parent move
                        // out by it and every other body moves in by it; bodies with no arrival
                        // distance stay null.
                        if (body == mainBody)
                        {
                            body.DistanceToArrival = baryDistance;
                            continue;
                        }

                        if (body.Parents != null && body.Parents.Any(p => p.BodyId == mainBody.BodyId))
                        {
                            body.DistanceToArrival += baryDistance;
                        }
                        else
                        {
                            body.DistanceToArrival -= baryDistance;
                        }
                    }

                    // Insert the new barycentre
                    mainBody = ancestor;
                }
            }

            // Remember the tilt of the main body and draw it untilted
            MainAxisTilt = mainBody.AxialTilt ?? 0.0;
            mainBody.AxialTilt = 0.0;
            // The root sits at distance 0 with no parent.
            RootBody = new OrreryBody(mainBody, 0, null, this);
        }

        /// <summary>
        /// Create a barycentre object to fill the gap left by the topmost body
        /// in the given chain of parents.
        /// </summary>
        /// <returns>The barycentre in the StarSystem body list to act as the new root</returns>
        private EDDBInfo.Models.Spansh.Body CreateBarycenter(EDDBInfo.Models.Spansh.StarSystem system, IEnumerable<Parent> parents)
        {
            if (parents == null)
            {
                return null;
            }

            int bodyId = parents.First().Null;
            if (bodyId <= 0)
            {
                return null;
            }

            // We don't know what the average stats for the body is based on; it's just the best we can do
            var barycentre = new EDDBInfo.Models.Spansh.Body
            {
                BodyId = bodyId,
                Name = $"(Missing) Barycentre {bodyId}",
                Parents = parents.Skip(1).ToList(),
                System = system,
                Type = "Barycentre"
            };

            // Determine which bodies orbit this barycentre node
            var bodies = StarSystem.Bodies.Where(b => (b.Parents?.FirstOrDefault()?.Null ?? -1) == bodyId);
            barycentre.EarthMasses = bodies.Sum(t => (t.SolarMasses ?? 0) * 332946.0 + (t.EarthMasses ?? 0));
            barycentre.OrbitalPeriod = 0;
            barycentre.DistanceToArrival = bodies.Average(t => t.DistanceToArrival);

            // Try to find the semi-major axis of this body based on its parent  
            int parentId = barycentre.Parents.Any() ? barycentre.Parents.First().BodyId : -1;
            // Estimating the semi-major axis needs a parent reference above this barycentre and at
            // least two bodies orbiting it.
            if (parentId >= 0 && bodies.Count() >= 2)
            {
                // Take the first and last sibling in sorted order
                var sortedBodies = bodies.OrderBy(t => t.Name).ToArray();
                var sibling1 = sortedBodies.First();
                var sibling2 = sortedBodies.Last();

                var siblingParts1 = FindPlanetNameParts(sibling1.Name) ?? FindStarNameParts(sibling1.Name);
                var siblingParts2 = FindPlanetNameParts(sibling2.Name) ?? FindStarNameParts(sibling2.Name);

                if (siblingParts1 != null && siblingParts2 != null && !siblingParts1.Equals(siblingParts2))
                {
                    // Generate the sibling name parts we'd expect for this barycentre node
                    string first1 = siblingParts1.Last();
                    string first2 = siblingParts2.Last();

                    string lowerCase;
                    string upperCase;
                    if (int.TryParse(first1, out _))
                    {
                        int intFirst1 = int.Parse(first1, CultureInfo.InvariantCulture) - 1;
                        lowerCase = intFirst1.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        char charFirst1 = (char)(first1.Last() - 1);
                        lowerCase = charFirst1.ToString(CultureInfo.InvariantCulture);
                    }

                    if (int.TryParse(first2, out _))
                    {
                        int intFirst2 = int.Parse(first2, CultureInfo.InvariantCulture) + 1;
                        upperCase = intFirst2.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        char charFirst2 = (char)(first2.Last() + 1);
                        upperCase = charFirst2.ToString(CultureInfo.InvariantCulture);
                    }

                    var lowerCaseTwinName = ConstructName(siblingParts1.Take(siblingParts1.Count - 1).Append(lowerCase));
                    var upperCaseTwinName = ConstructName(siblingParts2.Take(siblingParts2.Count - 1).Append(upperCase));

                    // Find the twins among the bodies orbiting the same parent
                    var matchingBodies = system.Bodies.Where(b => b.Parents != null && b.Parents.Any() &&
                        b.Parents.First().BodyId == parentId);
                    var lowerCaseTwin = matchingBodies.FirstOrDefault(b => b.Name.Equals(lowerCaseTwinName, StringComparison.OrdinalIgnoreCase));
                    var upperCaseTwin = matchingBodies.FirstOrDefault(b => b.Name.Equals(upperCaseTwinName, StringComparison.OrdinalIgnoreCase));

                    // Calculate what we think the semi-major axis should be
                    var lowerSemiMajorAxis = lowerCaseTwin?.SemiMajorAxis;
                    var upperSemiMajorAxis = upperCaseTwin?.SemiMajorAxis;
                    var lowerDistance = lowerCaseTwin?.DistanceToArrival;
                    var upperDistance = upperCaseTwin?.DistanceToArrival;
                    if (lowerDistance != null && upperDistance != null)
                    {
                        // We found the two twins of the barycentre, we can estimate this body based
                        // on their distance from the centre of arrival
                        var range = Math.Abs((double)(lowerDistance - upperDistance));
                        // between is the barycentre's fractional position from the lower
                        // neighbour, or 0.5 when its distance is unknown. Example: neighbours at
                        // 1000 and 3000 with the barycentre at 1500 give 0.25; with semi-major
                        // axes of 2 and 6 AU the estimate is 2 + 4 × 0.25 = 3 AU.
                        var between = (barycentre.DistanceToArrival != null ? (Math.Abs((double)(barycentre.DistanceToArrival - lowerDistance)) / range) : 0.5);

                        if (lowerSemiMajorAxis != null && upperSemiMajorAxis != null)
                        {
                            // These two bodies have a semi-major axis, so we can use that between them
                            barycentre.SemiMajorAxis = (Math.Abs((double)(upperSemiMajorAxis - lowerSemiMajorAxis)) * between) + lowerSemiMajorAxis;
                        }
                        else
                        {
                            // These two bodies don't have any data, so approximate a distance between them
                            barycentre.DistanceToArrival = (Math.Abs((double)(upperDistance - lowerDistance)) * between) + lowerDistance;
                        }
                    }
                }
                // Reached when no neighbours were found or they lacked axes: the distance becomes
                // the orbiters' mean known distance, or 1000 when none is known, and the axis that
                // distance over 499.004, so 998.008 light-seconds gives 2 AU.
                if (barycentre.SemiMajorAxis == null)
                {
                    // These two bodies don't have any data, so approximate the semi-major axis from the distance 
                    barycentre.DistanceToArrival = bodies.Where(t => t.DistanceToArrival != null).Average(t => t.DistanceToArrival) ?? 1000;
                    barycentre.SemiMajorAxis = barycentre.DistanceToArrival / 499.004;
                }
            }
            // Registered in the system list so later BodyId lookups, and the existence checks in
            // FindBodies, find it.
            StarSystem.Bodies.Add(barycentre);
            return barycentre;
        }

        /// <summary>
        /// Try to find the main star of this system by looking for the appropriate object at a distance of exactly 0. 
        /// </summary>
        private static EDDBInfo.Models.Spansh.Body FindMainBody(EDDBInfo.Models.Spansh.StarSystem system)
        {
            var firstAssumptions = system.Bodies.Where(b => b.IsStar).OrderBy(b => b.DistanceToArrival ?? double.MaxValue);
            if (!firstAssumptions.Any())
            {
                return null;
            }
            if (firstAssumptions.Count() == 1)
            {
                return firstAssumptions.Single();
            }

            var perfectDistance = firstAssumptions.Where(s => s.DistanceToArrival.HasValue && s.DistanceToArrival.Value == 0);
            if (perfectDistance.Count() == 1)
            {
                return perfectDistance.Single();
            }

            var systemName = system.Name;
            var sameNameAsSystem = firstAssumptions.Where(s => s.Name == systemName || s.Name == systemName + " A");
            if (sameNameAsSystem.Count() == 1)
            {
                return sameNameAsSystem.Single();
            }

            // Desperation meassures
            return firstAssumptions.OrderBy(s => s.Name).First();
        }
        #endregion
        #region Drawings

        /// <summary>
        /// Returns null when the display is unavailable or the root has no celestial body;
        /// otherwise drawing starts from the root, with the system clock used when none is given.
        /// </summary>
        public OrreryDrawBody InitializeDraw(IOrreryGraphicsProvider graphicsProvider, IOrreryClock clock = null)
        {
            if (!graphicsProvider.IsDisplayAvailable || RootBody?.CelestialBody == null)
            {
                return null;
            }
            return RootBody.InitializeDraw(graphicsProvider, clock ?? SystemOrreryClock.Instance);
        }

        /// <summary>
        /// Returns the body itself when it is one of the indexed list objects; otherwise resolves
        /// it by its Id64, BodyId and name.
        /// </summary>
        internal EDDBInfo.Models.Spansh.Body FindRawBody(EDDBInfo.Models.Spansh.Body body)
        {
            if (body == null)
            {
                return null;
            }
            if (indexedRawBodies.Contains(body))
            {
                return body;
            }
            return FindRawBody(body.Id64, body.BodyId, body.Name);
        }

        /// <summary>
        /// True if any single key is present in the raw indexes, even where that key is ambiguous,
        /// so FindModelBody can tell an unresolved raw identity from a body that is simply not in
        /// the list.
        /// </summary>
        private bool HasRawBodyIdentity(long? bodyId64, int? bodyId, string name)
        {
            if (bodyId64.GetValueOrDefault() > 0 && rawBodiesById64.ContainsKey(bodyId64.Value))
            {
                return true;
            }
            if (bodyId.GetValueOrDefault() != 0 && rawBodiesByBodyId.ContainsKey(bodyId.Value))
            {
                return true;
            }
            string normalizedName = NormalizeBodyName(name);
            return normalizedName != null && rawBodiesByName.ContainsKey(normalizedName);
        }

        /// <summary>
        /// Keys are tried strongest first. An indexed positive Id64 decides alone: one match or
        /// null, with no fall-through. A non-zero BodyId then keeps candidates with compatible
        /// names; two compatible give null, none falls through to the name. Example: BodyId 5 on "X
        /// 1" and "X 2" with name "x 2" returns "X 2", while a null name matches both and returns
        /// null.
        /// </summary>
        internal EDDBInfo.Models.Spansh.Body FindRawBody(long? bodyId64, int? bodyId, string name)
        {
            if (bodyId64.GetValueOrDefault() > 0 && rawBodiesById64.TryGetValue(bodyId64.Value, out var id64Matches))
            {
                return id64Matches.Count == 1 ? id64Matches[0] : null;
            }

            if (bodyId.GetValueOrDefault() != 0 && rawBodiesByBodyId.TryGetValue(bodyId.Value, out var bodyIdMatches))
            {
                EDDBInfo.Models.Spansh.Body idAndNameMatch = null;
                string normalizedName = NormalizeBodyName(name);
                for (int i = 0; i < bodyIdMatches.Count; i++)
                {
                    var candidate = bodyIdMatches[i];
                    if (AreBodyNamesCompatible(normalizedName, candidate.Name))
                    {
                        if (idAndNameMatch != null)
                        {
                            return null;
                        }
                        idAndNameMatch = candidate;
                    }
                }
                if (idAndNameMatch != null)
                {
                    return idAndNameMatch;
                }
            }

            // The name is trimmed and compared ignoring case through the index comparer, and
            // answers only when exactly one body has it.
            string normalizedBodyName = NormalizeBodyName(name);
            if (normalizedBodyName != null && rawBodiesByName.TryGetValue(normalizedBodyName, out var nameMatches))
            {
                return nameMatches.Count == 1 ? nameMatches[0] : null;
            }
            return null;
        }

        /// <summary>
        /// A direct source-object hit wins; otherwise the body is resolved to its raw list entry
        /// and that entry's node is returned.
        /// </summary>
        internal OrreryBody FindModelBody(EDDBInfo.Models.Spansh.Body body)
        {
            if (body == null)
            {
                return null;
            }
            if (orreryBodiesBySource.TryGetValue(body, out OrreryBody directMatch))
            {
                return directMatch;
            }

            var rawBody = FindRawBody(body);
            return rawBody != null && orreryBodiesBySource.TryGetValue(rawBody, out OrreryBody gameMatch) ? gameMatch : null;
        }

        /// <summary>
        /// Raw identities take precedence: keys that resolve to a raw body return its node, and
        /// keys that hit raw entries without resolving return null. Only keys unknown to the raw
        /// list are tried against the tree indexes, in the same Id64, BodyId, name order with the
        /// same ambiguity rules, which reaches nodes whose source is not in the list.
        /// </summary>
        internal OrreryBody FindModelBody(long? bodyId64, int? bodyId, string name)
        {
            var rawMatch = FindRawBody(bodyId64, bodyId, name);
            if (rawMatch != null)
            {
                return orreryBodiesBySource.TryGetValue(rawMatch, out OrreryBody gameMatch) ? gameMatch : null;
            }

            // When callback IDs resolve to a raw body, never fall back to a different graph alias.
            if (HasRawBodyIdentity(bodyId64, bodyId, name))
            {
                return null;
            }

            if (bodyId64.GetValueOrDefault() > 0 && modelBodiesById64.TryGetValue(bodyId64.Value, out var id64Matches))
            {
                return id64Matches.Count == 1 ? id64Matches[0] : null;
            }

            if (bodyId.GetValueOrDefault() != 0 && modelBodiesByBodyId.TryGetValue(bodyId.Value, out var bodyIdMatches))
            {
                OrreryBody idAndNameMatch = null;
                string normalizedName = NormalizeBodyName(name);
                for (int i = 0; i < bodyIdMatches.Count; i++)
                {
                    var candidate = bodyIdMatches[i];
                    if (AreBodyNamesCompatible(normalizedName, candidate.Name))
                    {
                        if (idAndNameMatch != null)
                        {
                            return null;
                        }
                        idAndNameMatch = candidate;
                    }
                }
                if (idAndNameMatch != null)
                {
                    return idAndNameMatch;
                }
            }

            string normalizedBodyName = NormalizeBodyName(name);
            if (normalizedBodyName != null && modelBodiesByName.TryGetValue(normalizedBodyName, out var nameMatches))
            {
                return nameMatches.Count == 1 ? nameMatches[0] : null;
            }
            return null;
        }

        /// <summary>
        /// Indexes the raw list first, skipping null entries, then walks the finished tree. BodyId
        /// 0, the id FindMainStar prefers for the root, is never indexed, so such bodies are found
        /// only by Id64 or name.
        /// </summary>
        private void BuildIdentityIndexes()
        {
            if (StarSystem?.Bodies != null)
            {
                for (int i = 0; i < StarSystem.Bodies.Count; i++)
                {
                    var body = StarSystem.Bodies[i];
                    if (body == null)
                    {
                        continue;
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
                    string normalizedName = NormalizeBodyName(body.Name);
                    if (normalizedName != null)
                    {
                        AddIndexedValue(rawBodiesByName, normalizedName, body);
                    }
                }
            }
            IndexModelBody(RootBody);
        }

        /// <summary>
        /// Pre-order walk; TryAdd keeps the first node seen for a shared source body.
        /// </summary>
        private void IndexModelBody(OrreryBody body)
        {
            if (body == null)
            {
                return;
            }
            if (body.SourceBody != null)
            {
                orreryBodiesBySource.TryAdd(body.SourceBody, body);
            }
            if (body.Id64 > 0)
            {
                AddIndexedValue(modelBodiesById64, body.Id64, body);
            }
            if (body.BodyId.HasValue)
            {
                var modelBodyId = body.BodyId.Value;
                if (modelBodyId != 0)
                {
                    AddIndexedValue(modelBodiesByBodyId, modelBodyId, body);
                }
            }
            string normalizedName = NormalizeBodyName(body.Name);
            if (normalizedName != null)
            {
                AddIndexedValue(modelBodiesByName, normalizedName, body);
            }
            for (int i = 0; i < body.Children.Count; i++)
            {
                IndexModelBody(body.Children[i]);
            }
        }

        /// <summary>
        /// Appends under the key, creating a one-slot list on first use, so entries keep insertion
        /// order and duplicates are retained.
        /// </summary>
        private static void AddIndexedValue<TKey, TValue>(Dictionary<TKey, List<TValue>> index, TKey key, TValue value)
        {
            if (!index.TryGetValue(key, out List<TValue> values))
            {
                values = new List<TValue>(1);
                index.Add(key, values);
            }
            values.Add(value);
        }

        /// <summary>
        /// A missing name on either side counts as compatible, so a blank query name matches every
        /// candidate under the same BodyId.
        /// </summary>
        private static bool AreBodyNamesCompatible(string normalizedQueryName, string candidateName)
        {
            string normalizedCandidate = NormalizeBodyName(candidateName);
            return normalizedQueryName == null || normalizedCandidate == null
                || string.Equals(normalizedQueryName, normalizedCandidate, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank names become null and are never indexed; other names are only trimmed, with case
        /// left to the comparers.
        /// </summary>
        private static string NormalizeBodyName(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Reach of a raw body when screening gravity candidates in FindParent: a star reaches
        /// 100000 per solar mass, so 0.5 solar masses gives 50000, and a star without solar mass
        /// reaches nothing. For other bodies the formula reduces to 0.1 + 2m with the mass floored
        /// at 0.00001; 1 Earth mass gives 2.1 and 318 give 636.1.
        /// </summary>
        private static double CalculateMaxDistance(EDDBInfo.Models.Spansh.Body body)
        {
            if (body.IsStar)
            {
                return (body.SolarMasses ?? 0) * 100000.0;
            }

            // Rough stand-in for the Hill sphere: r = m * ((0.1 / m) + 2)
            double effectiveMass = Math.Max(0.00001, body.EarthMasses ?? 0);
            double virtualRadius = (0.1 / effectiveMass) + 2.0;
            return effectiveMass * virtualRadius;
        }

        /// <summary>
        /// Finds or builds the node a raw body should hang under, in order: the current parent of a
        /// node already bearing its name, its first recorded orbital parent, its designation, the
        /// strongest relative gravity, and finally the root. Several steps call FindOrreryBody,
        /// which can call back into FindParent and create nodes, so one query can grow the tree.
        /// </summary>
        public OrreryBody FindParent(EDDBInfo.Models.Spansh.Body body)
        {
            var mateParent = RootBody.Search(body.Name);
            // A node found by name returns its parent even when that parent is null, as for the
            // root.
            if (mateParent != null)
            {
                return mateParent.Parent;
            }
            OrreryBody parentBody = null;

            // First try to find orbital parents from the bodies database
            if (body.Parents != null && body.Parents.Any())
            {
                var parentRef = body.Parents.First();

                // Find the corresponding body in our system
                int bodyId = -1;

                // The first reference is read as a star id, then a planet id, then a barycentre
                // id, the first non-negative one winning; a missing barycentre is synthesised and
                // added to the list.
                if (parentRef.Star >= 0)
                {
                    bodyId = parentRef.Star;
                }
                else if (parentRef.Planet >= 0)
                {
                    bodyId = parentRef.Planet;
                }
                else if (parentRef.Null >= 0)
                {
                    bodyId = parentRef.Null;
                    var barycenter = StarSystem.Bodies.FirstOrDefault(b => b.BodyId == bodyId);
                    if (barycenter == null)
                    {
                        barycenter = CreateBarycenter(StarSystem, body.Parents);
                    }
                }
                if (bodyId >= 0)
                {
                    // Find the parent in our flattened hierarchy
                    var parentBodyData = StarSystem.Bodies.FirstOrDefault(b => b.BodyId == bodyId);
                    if (parentBodyData != null)
                    {
                        // Fetching or building the parent's node can recurse up its own parent
                        // chain.
                        parentBody = FindOrreryBody(parentBodyData);
                    }
                }
            }

            // If no orbital parent found, try the original planet/star naming logic
            if (parentBody == null)
            {
                var myParts = FindPlanetNameParts(body.Name);
                if (myParts != null)
                {
                    var count = myParts.Count;
                    if (count > 1)
                    {
                        // The parent designation is the name minus its last part: for "Sys 3 a"
                        // the parent parts build "Sys 3" and the sibling part is a.
                        var parentParts = myParts.Take(count - 1);

                        var ourSiblingParts = myParts.Last();

                        // A multi-letter last part may name a body that carries its first letter as an extra part
                        var match = StarRegex.Match(body.Name);
                        if (match.Success && ourSiblingParts.Length > 1)
                        {
                            var reconstitutedBarbarity = ourSiblingParts[0];
                            myParts.Add(reconstitutedBarbarity.ToString(CultureInfo.InvariantCulture));
                            var reconstitutedName = ConstructName(myParts);
                            if (StarSystem.Bodies.Any(b => b.Name == reconstitutedName))
                            {
                                parentParts = myParts;
                            }
                        }

                        // Returns an existing node, builds one from the list, or creates a
                        // placeholder just inside this body.
                        parentBody = FindOrreryBody(parentParts, body.DistanceToArrival, body);
                        var parentName = ConstructName(parentParts);
                        // previousSibling steps the designation back by one, so "Sys 3 b" looks
                        // for "Sys 3 a" among the parent's children, preferring the one whose
                        // given distance is nearest.
                        var previousSibling = CalculateSiblingCode(ourSiblingParts);
                        double myDistance = CalculateDistance(body) ?? 0.0;
                        var sortedChildren = parentBody.Children
                            .Where(child => child.Name == $"{parentName} {previousSibling}")
                            .Select(child => new { Child = child, Distance = child.CelestialBody.GivenDistance ?? double.MaxValue })
                            .Select(a => new { a.Child, a.Distance, Delta = Math.Abs(a.Distance - myDistance) })
                            .OrderBy(a => a.Delta)
                            .Select(a => new { Body = a.Child, a.Distance });
                        var rightBody = sortedChildren.FirstOrDefault();
                        if (rightBody != null && body.SemiMajorAxis > 0)
                        {
                            // A semi-major axis far larger than the gap to the sibling rules the sibling out
                            double semiMajorDistance = body.SemiMajorAxis.Value * 499.004;
                            double separation = Math.Abs(myDistance - rightBody.Distance);
                            double siblingMass = Math.Max(0.00001, rightBody.Body.CelestialBody.EarthMasses);
                            double tolerance = 0.05 / siblingMass + 3.0;
                            if (separation > 0 && semiMajorDistance > tolerance * separation)
                            {
                                rightBody = null;
                            }
                        }
                        if (rightBody != null)
                        {
                            // A surviving sibling adopts this body when they are closer than
                            // maxDistance. Under a non-star parent the limit stays 0.1; under a
                            // star, a star body uses the root of the sibling's Earth masses over
                            // its level plus one, and other bodies sqrt(boost × combined mass) +
                            // 12 / level. Example: level 1 and masses 1 and 0.01 give sqrt(12.12)
                            // + 12 ≈ 15.48.
                            double myFauxDistance = Math.Abs(myDistance - rightBody.Distance);
                            double myMass = (body.EarthMasses ?? 0) + rightBody.Body.CelestialBody.EarthMasses;
                            double otherLevel = rightBody.Body.Level;
                            double maxDistance = 0.1;
                            if (parentBody.IsStar)
                            {
                                if (body.IsStar)
                                {
                                    maxDistance = Math.Sqrt(rightBody.Body.CelestialBody.EarthMasses) / (otherLevel + 1);
                                }
                                else
                                {
                                    double minBaseDistance = 12.0 / otherLevel;
                                    double otherBoost = otherLevel == 1 ? 12.0 : 1.0;
                                    maxDistance = Math.Sqrt(otherBoost * myMass) + minBaseDistance;
                                }
                            }
                            if (myFauxDistance < maxDistance)
                            {
                                parentBody = rightBody.Body;
                            }
                        }
                    }
                }
            }

            if (parentBody == null)
            {
                // Try relative gravity
                double? bodyDistance = CalculateDistance(body);
                if (bodyDistance != null)
                {
                    double bodyMass =
                        (body.SolarMasses ?? 0) * 332946.0
                        + (body.EarthMasses ?? 0);

                    // Unknown distances count as 0, the query is lazy and is re-evaluated when
                    // enumerated, and bodies listing this body's BodyId among their parents are
                    // excluded, so nothing orbiting this body is picked as its parent.
                    var candidates = StarSystem.Bodies
                        .Where(b => !ReferenceEquals(b, body))
                        .Select(b => new { b, distance = CalculateDistance(b) ?? 0.0 })
                        .Select(a => new { a.b, a.distance, maxDistance = CalculateMaxDistance(a.b) })
                        .Select(a => new
                        {
                            a.b,
                            a.distance,
                            a.maxDistance,
                            distanceBetweenThisAndThat = Math.Abs(a.distance - bodyDistance.Value)
                        })
                        // Only heavier bodies within reach qualify, and none that already orbit this body.
                        .Select(a => new
                        {
                            a.b,
                            a.distance,
                            a.maxDistance,
                            a.distanceBetweenThisAndThat,
                            mass = (a.b.SolarMasses ?? 0) * 332946.0 + (a.b.EarthMasses ?? 0)
                        })
                        .Where(a => a.distanceBetweenThisAndThat < a.maxDistance && a.mass > bodyMass &&
                            (a.b.Parents == null || !a.b.Parents.Any(p => p.BodyId == body.BodyId)))
                        .Select(a => a.b);

                    double maxStarInfluence = 0.0;
                    double maxBodyInfluence = 0.0;

                    EDDBInfo.Models.Spansh.Body maxStar = null;
                    EDDBInfo.Models.Spansh.Body maxBody = null;

                    // Find which bodies exert the most relative gravity
                    foreach (var other in candidates)
                    {
                        double influence = CalculateGravitationalInfluence(other, body);

                        if (other.IsStar == true)
                        {
                            if (influence > maxStarInfluence)
                            {
                                maxStarInfluence = influence;
                                maxStar = other;
                            }
                        }
                        else
                        {
                            if (influence > maxBodyInfluence)
                            {
                                maxBodyInfluence = influence;
                                maxBody = other;
                            }
                        }
                    }

                    // Convert the influence to an order of magnitude
                    double MagStar = Math.Log10(maxStarInfluence);
                    double MagBody = Math.Log10(maxBodyInfluence);

                    EDDBInfo.Models.Spansh.Body parentObject = null;
                    // The non-star wins when its pull exceeds a hundredth of the strongest star's,
                    // so with a star at 1e20 and a planet at 5e18 the logs 18.7 and 20 pick the
                    // planet. With no star candidate the star log is negative infinity, so any
                    // non-star with a positive pull wins.
                    if (maxBody != null && MagBody > MagStar - 2)
                    {
                        parentObject = maxBody;
                    }
                    else
                    {
                        parentObject = maxStar;
                    }

                    if (parentObject != null)
                    {
                        // The chosen parent is looked up by name in the tree, or built if it is
                        // absent.
                        parentBody = RootBody.Search(parentObject.Name);
                        if (parentBody == null)
                        {
                            parentBody = FindOrreryBody(parentObject);
                        }
                    }
                }
            }

            if (parentBody == null)
            {
                // Absolute fallback - use main system
                parentBody = RootBody;
            }

            return parentBody;
        }

        /// <summary>
        /// Returns the regex groups after the full match, dropping trailing empty groups but
        /// keeping inner ones and any spaces inside values: "Sol 3 a" gives Sol, an empty letter
        /// block, "3 " and a. Names holding barycentre or barycenter between spaces, and names that
        /// do not match, give null.
        /// </summary>
        private List<string> FindPlanetNameParts(string name)
        {
            if (name.Contains(" barycentre ", StringComparison.OrdinalIgnoreCase) || name.Contains(" barycenter ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var match = PlanetRegex.Match(name);
            if (match.Success)
            {
                var trimmedResult = match.Groups.Cast<System.Text.RegularExpressions.Group>().Select(g => g.Value).Skip(1);

                // Remove excess whitespace
                trimmedResult = trimmedResult.Reverse().SkipWhile(g => string.IsNullOrWhiteSpace(g)).Reverse();
                return trimmedResult.ToList();
            }
            return null;
        }

        /// <summary>
        /// Returns the system name and the letter block, the latter empty for the bare system name;
        /// "Sol B" gives Sol and B.
        /// </summary>
        private List<string> FindStarNameParts(string name)
        {
            var match = StarRegex.Match(name);
            if (!match.Success || match.Groups.Count < 3)
            {
                return null;
            }
            return new List<string> { match.Groups[1].Value, match.Groups[3].Value };
        }

        /// <summary>
        /// Steps a designation back by one: numbers are decremented, so 3 gives 2 and 1 gives 0;
        /// otherwise the first character moves back one code point, so c gives b.
        /// </summary>
        private static string CalculateSiblingCode(string code)
        {
            if (int.TryParse(code, out int intCode))
            {
                return (intCode - 1).ToString(CultureInfo.InvariantCulture);  // Previous number
            }
            else
            {
                char charCode = (char)(code[0] - 1);
                return charCode.ToString(CultureInfo.InvariantCulture); // Previous letter
            }
        }

        /// <summary>
        /// Create bodies.
        /// </summary> 
        /// <returns>True if the root could take up the bodies and the tree was built.</returns>
        private bool FindBodies()
        {
            // True when every body other than BodyId 0 carries a parent list; only then are
            // missing barycentres synthesised and a distance-based second pass tried.
            bool hasRightDistancesToArrival = StarSystem.Bodies.Where(b => b.BodyId != 0).All(b => b.Parents != null);
            if (hasRightDistancesToArrival)
            {
                // If possible, automatically create barycentres for parents that don't already have them
                var neededBarycentreIds = StarSystem.Bodies
                    .Where(b => b.Parents != null)
                    .SelectMany(b => b.Parents
                        .Where(p => p.Null >= 0))
                    .Select(p => p.Null)
                    .Distinct();
                // Missing ids are handled highest first; an id that no body names as its first
                // parent has no direct orbiter and is skipped, and id 0 is refused by
                // CreateBarycenter.
                foreach (var id in neededBarycentreIds.OrderByDescending(id => id))
                {
                    if (!StarSystem.Bodies.Any(b => b.BodyId == id))
                    {
                        var target = StarSystem.Bodies.Where(b => (b.Parents?.FirstOrDefault()?.Null ?? -1) == id);
                        if (target.Any())
                        {
                            // The first direct orbiter's parent chain seeds the new barycentre's
                            // own parent list.
                            CreateBarycenter(StarSystem, target.First().Parents);
                        }
                    }
                }
            }

            // Order bodies by mass - the heavier ones can then be used as anchors for other bodies
            var bodies = StarSystem.Bodies
                .Where(body => body.Name != RootBody.Name && "Belt" != (body.Type))
                .Select(body => new { body, mass = (body.SolarMasses ?? 0) * 332946.0 + (body.EarthMasses ?? 0) })
                .OrderByDescending(a => a.mass)
                .Select(a => a.body);

            var bodyList = bodies.ToList();

            // First pass: use orbital parents to create hierarchy
            if (RootBody.FindChildren(bodyList, hasRightDistancesToArrival))
            {
                // If the working list is still non-empty after the orbital pass, the parent lists
                // of its bodies are wiped in the raw data and FindChildren runs again in its
                // non-orbital mode; FindParent then skips its orbital step for those bodies.
                if (hasRightDistancesToArrival && bodyList.Any())
                {
                    // Now do a second pass with distances - remove all the orbital parent lookups from the bodies
                    // since they didn't work.
                    foreach (var body in bodyList)
                    {
                        body.Parents = null;
                    }
                    RootBody.FindChildren(bodyList, false);
                }

                // Create the main star manually instead of waiting for FindParent to - in case the distances don't look right.
                if (!RootBody.IsMainStar)
                {
                    var primaryStar = bodyList.FirstOrDefault(b => b.MainStar == true);
                    if (primaryStar != null)
                    {
                        // Placed under the root at its semi-major axis in light-seconds, so 0.02
                        // AU gives about 9.98, and removed from the working list.
                        var primaryDistance = primaryStar.SemiMajorAxis.GetValueOrDefault() * 499.004;
                        var primaryOrrery = new OrreryBody(primaryStar, primaryDistance, RootBody, this);
                        bodyList.Remove(primaryStar);
                    }
                }

                // Lazy query over every star in the raw list, root included; it is re-run on each
                // enumeration, so stars added meanwhile are seen.
                var allStar = StarSystem.Bodies.Where(b => b.IsStar);

                if (bodyList.Any())
                {
                    // Place every remaining body whose parent lies close enough
                    var placedBodies = new List<EDDBInfo.Models.Spansh.Body>();
                    foreach (var body in bodyList)
                    {
                        var parent = FindParent(body);
                        // Bodies whose parent resolves to the root are left for the later passes.
                        if (parent != null && !ReferenceEquals(parent, RootBody))
                        {
                            double distance;
                            // Distance to the parent is the gap between given arrival distances,
                            // else the parent's total distance minus this body's estimate; a body
                            // at 1510 under a parent at 1500 gives 10, and it is placed only when
                            // that is below the parent's reach.
                            if (body.DistanceToArrival != null && parent.CelestialBody.GivenDistance != null)
                            {
                                distance = body.DistanceToArrival.Value - parent.CelestialBody.GivenDistance.Value;
                            }
                            else
                            {
                                distance = parent.TotalDistanceToArrival - (CalculateDistance(body) ?? 0.0);
                            }

                            double maxDistance = parent.CalculateMaxDistance();

                            distance = Math.Abs(distance);
                            if (distance < maxDistance)
                            {
                                var myPlanet = new OrreryBody(body, distance, parent, this);
                                placedBodies.Add(body);
                            }
                        }
                    }

                    // Removal waits until the loop ends because the list is being enumerated.
                    placedBodies.ForEach(b => bodyList.Remove(b));

                    // Measure the rest from the star closest to them
                    foreach (var body in bodyList)
                    {
                        // A star qualifies only when it lies nearer this body than the arrival
                        // point does, since the running best starts at the body's own distance; a
                        // star at distance 0 therefore never qualifies, and a body with no
                        // qualifying star is skipped.
                        double distance = CalculateDistance(body) ?? 0.0;
                        double closestDelta = distance;
                        EDDBInfo.Models.Spansh.Body closestStar = null;
                        foreach (var star in allStar)
                        {
                            double? starDistance = CalculateDistance(star);
                            if (starDistance.HasValue)
                            {
                                double delta = Math.Abs(starDistance.Value - distance);
                                if (delta < closestDelta)
                                {
                                    closestStar = star;
                                    closestDelta = delta;
                                }
                            }
                        }
                        if (closestStar == null)
                        {
                            continue;
                        }
                        var parent = FindOrreryBody(closestStar);
                        if (parent == null)
                        {
                            continue;
                        }
                        // These bodies are not placed here; their raw arrival distance is
                        // rewritten from the chosen star's node, plus the semi-major axis in
                        // light-seconds when known, for the passes below to use.
                        if (body.SemiMajorAxis != null && body.SemiMajorAxis > 0)
                        {
                            body.DistanceToArrival = parent.TotalDistanceToArrival +
                                body.SemiMajorAxis * 499.004;
                        }
                        else
                        {
                            body.DistanceToArrival = parent.TotalDistanceToArrival;
                        }
                    }
                }

                // Let each star take over lighter bodies with free-form names that it pulls harder than their current star
                foreach (var starBody in allStar)
                {
                    // The star's node is fetched or built first. A body is a capture candidate
                    // when it is in the tree under a star, is not this star's parent, lies
                    // radially closer to this star than to its parent, and has fewer Earth masses
                    // than the star.
                    OrreryBody star = FindOrreryBody(starBody);
                    var capturedBodies = StarSystem.Bodies
                        .Where(b => b.Name != star.Name)
                        .Select(b => new { Body = b, OrreryBody = RootBody.Search(b.Name) })
                        .Where(a => a.OrreryBody != null
                            && a.OrreryBody.Parent != null
                            && !ReferenceEquals(a.OrreryBody, star.Parent)
                            && a.OrreryBody.Parent.IsStar
                            && DistanceBetween(a.OrreryBody, a.OrreryBody.Parent) > DistanceBetween(a.OrreryBody, star)
                            && a.OrreryBody.CelestialBody.EarthMasses < star.CelestialBody.EarthMasses);
                    if (capturedBodies.Any())
                    {
                        foreach (var captured in capturedBodies)
                        {
                            OrreryBody orbiter = captured.OrreryBody;
                            // Only bodies without a standard designation move, and only when this
                            // star pulls harder than their current parent; afterwards the star
                            // takes what it can from the working list.
                            if (!IsStandardizedName(orbiter.Name))
                            {
                                double currentPull = orbiter.Parent.CalculateGravitationalInfluence(orbiter);
                                double starPull = star.CalculateGravitationalInfluence(orbiter);
                                if (starPull > currentPull)
                                {
                                    orbiter.Parent.Children.Remove(orbiter);
                                    orbiter.Parent = star;
                                    star.Children.Add(orbiter);
                                }
                            }
                        }
                    }
                    star.FindChildren(bodyList, false);
                }

                // Whatever is left orbits the root, heaviest first
                int orphanSpacing = 500;
                while (bodyList.Any())
                {
                    // Example: with root children at 1200 and 3000, an orphan of unknown distance
                    // goes at 3500. Each iteration removes one body, so the loop ends.
                    double fallbackDistance = orphanSpacing + (RootBody.Children.Any() ? RootBody.Children.Max(b => b.CelestialBody.Distance) : 0.0);
                    var heaviest = bodyList
                        .Select(b => new { b, mass = (b.SolarMasses ?? 0) * 332946.0 + (b.EarthMasses ?? 0) })
                        .OrderByDescending(a => a.mass)
                        .Select(a => a.b)
                        .First();
                    double orphanDistance = CalculateDistance(heaviest) ?? fallbackDistance;
                    var orphan = new OrreryBody(heaviest, orphanDistance, RootBody, this);
                    bodyList.Remove(heaviest);
                    orphan.FindChildren(bodyList, false);
                }

                return true;
            }
            else
            {
                // We failed in some way
                return false;
            }
        }
        #endregion
        #region Statistics and parent-child gravity

        /// <summary>
        /// Newton's law on radial positions only: masses become kilograms with a 1 kg floor,
        /// arrival distances become metres through the speed of light, and a separation under 0.1 m
        /// uses 0.1 as its square. Two bodies of 1 Earth mass each, 1 light-second apart, give
        /// about 2.65e22.
        /// </summary>
        private double CalculateGravitationalInfluence(EDDBInfo.Models.Spansh.Body big, EDDBInfo.Models.Spansh.Body small)
        {
            double bigMass = Math.Max(1.0, ((big.SolarMasses ?? 0) * 332946.0 + (big.EarthMasses ?? 0)) * 5.9722e24);
            double smallMass = Math.Max(1.0, ((small.SolarMasses ?? 0) * 332946.0 + (small.EarthMasses ?? 0)) * 5.9722e24);
            double bigDistance = (CalculateDistance(big) ?? 0.0) * 299792458.0;
            double smallDistance = (CalculateDistance(small) ?? 0.0) * 299792458.0;
            double separation = Math.Abs(bigDistance - smallDistance);
            double separationSquared = separation < 0.1 ? 0.1 : Math.Pow(bigDistance - smallDistance, 2.0);
            return 6.67408e-11 * bigMass * smallMass / separationSquared;
        }

        /// <summary>
        /// Joins the non-blank parts, each trimmed, with single spaces; Sol, an empty part, "3 "
        /// and a give "Sol 3 a".
        /// </summary>
        private static string ConstructName(IEnumerable<string> parts)
        {
            return parts
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Aggregate((x, y) => x + " " + y);
        }

        /// <summary>
        /// Resolves a designation to a node, in order: empty parts or the system name give the
        /// root; then a node already so named, a listed body with that exact name, a listed star
        /// named so plus one lowercase letter, and the star-letter rules. Failing all of them, a
        /// placeholder is hung under the node for the shorter designation. kid is the body looking
        /// for this parent.
        /// </summary>
        private OrreryBody FindOrreryBody(IEnumerable<string> parts, double? virtualDistance, EDDBInfo.Models.Spansh.Body kid)
        {
            if (parts == null || !parts.Any())
            {
                return RootBody;
            }

            string name = ConstructName(parts);
            if (name == StarSystem.Name)
            {
                return RootBody;
            }

            var existing = RootBody.Search(name);
            if (existing != null)
            {
                return existing;
            }

            var bodyData = StarSystem.Bodies.FirstOrDefault(b => b.Name == name);
            if (bodyData != null)
            {
                return FindOrreryBody(bodyData);
            }

            if (StarRegex.IsMatch(name))
            {
                // The name must be followed directly by exactly one lowercase letter, with no
                // space and case-sensitive.
                var letteredStars = StarSystem.Bodies.Where(star => star.IsStar && Regex.IsMatch(star.Name, "^(" + Regex.Escape(name) + ")[a-z]$"));
                bodyData = letteredStars.FirstOrDefault();
                if (bodyData != null)
                {
                    return FindOrreryBody(bodyData);
                }
            }

            string missingType = null;
            var starMatch = StarRegex.Match(name);
            if (starMatch.Success && starMatch.Groups[3].Length > 0)
            {
                // The letter's position counts from A, so Sys B gives 1; matching the main star's
                // index returns the root.
                char starLetter = starMatch.Groups[3].Value.ToUpper(CultureInfo.InvariantCulture)[0];
                int starIndex = starLetter - 'A';
                int mainIndex = FindMainStarIndex();
                if (starIndex == mainIndex)
                {
                    return RootBody;
                }

                var stars = StarSystem.Bodies.Where(b => b.IsStar && !IsStandardPlanetName(b.Name));
                string standardizedName = $"{StarSystem.Name} {starLetter}";
                bodyData = stars.FirstOrDefault(s => s.Name == standardizedName);
                // With a child and at least one candidate star this always yields a star, so the
                // index fallback below runs only without a child or without stars.
                if (bodyData == null && kid != null)
                {
                    // Pick the star pulling hardest on the child
                    bodyData = stars
                        .Select(star => new { star, force = CalculateGravitationalInfluence(star, kid) })
                        .OrderByDescending(a => a.force)
                        .Select(a => a.star)
                        .FirstOrDefault();
                }
                if (bodyData == null)
                {
                    // Stars are ordered by arrival distance, unknown as 0, then by name; an index
                    // past the end makes the placeholder a star.
                    var orderedStars = stars
                        .OrderBy(b => b.DistanceToArrival ?? 0.0)
                        .ThenBy(b => b.Name)
                        .ToArray();
                    if (orderedStars.Length > starIndex)
                    {
                        bodyData = orderedStars[starIndex];
                    }
                    else
                    {
                        missingType = "Star";
                    }
                }
            }

            if (bodyData != null)
            {
                return FindOrreryBody(bodyData);
            }

            // A multi-letter suffix such as AB falls back to the star for its first letter, Sys A.
            var multiStarMatch = Regex.Match(name, " ([A-Z]{2,})$");
            if (multiStarMatch.Success)
            {
                string letters = multiStarMatch.Groups[1].Value;
                string starName = $"{StarSystem.Name} {letters[0]}";
                bodyData = StarSystem.Bodies.FirstOrDefault(b => b.Name == starName);
                if (bodyData != null)
                {
                    return FindOrreryBody(bodyData);
                }
            }

            // Create a placeholder for the missing body just inside the child
            if (!virtualDistance.HasValue)
            {
                virtualDistance = 0.0;
            }
            else if (virtualDistance > 0)
            {
                virtualDistance = Math.Max(1.0, virtualDistance.Value - 50.0);
            }

            // The placeholder is not added to the system list, so only the tree and its model
            // indexes know it.
            var placeholder = new EDDBInfo.Models.Spansh.Body
            {
                Name = name,
                Type = missingType ?? "Planet",
                DistanceToArrival = virtualDistance
            };
            // The parent comes from the designation minus its last part, with this placeholder as
            // the child; the parts shrink on each call until the root is reached.
            var placeholderParent = FindOrreryBody(parts.Take(parts.Count() - 1), virtualDistance, placeholder);
            existing = new OrreryBody(placeholder, virtualDistance.GetValueOrDefault(), placeholderParent, this);
            return existing;
        }

        /// <summary>
        /// Returns the node named like the body, or builds one under FindParent's choice at the
        /// parent's distance to it. A new non-star with neither a given distance nor a given period
        /// is flagged suspicious when farther than 50000 per solar mass of a star parent or 2 per
        /// Earth mass of another parent; 1 solar mass allows 50000, 10 Earth masses 20.
        /// </summary>
        private OrreryBody FindOrreryBody(EDDBInfo.Models.Spansh.Body body)
        {
            if (body == null)
            {
                return null;
            }

            var orreryBody = RootBody.Search(body.Name);
            if (orreryBody != null)
            {
                return orreryBody;
            }

            var parent = FindParent(body);
            double distance = parent.FindDistanceTo(body);
            orreryBody = new OrreryBody(body, distance, parent, this);
            if (!orreryBody.CelestialBody.GivenDistance.HasValue)
            {
                double expectedDistance;
                if (parent.IsStar)
                {
                    expectedDistance = parent.CelestialBody.SolarMasses * 50000.0;
                }
                else
                {
                    expectedDistance = parent.CelestialBody.EarthMasses * 2.0;
                }
                if (!orreryBody.IsStar && !orreryBody.CelestialBody.OrbitalPeriodIsGiven)
                {
                    orreryBody.CelestialBody.IsSuspiciousDistance = distance > expectedDistance;
                }
            }
            return orreryBody;
        }

        /// <summary>
        /// Arrival distance in light-seconds: a given value wins, a body named like the root is 0,
        /// then the orbit's axes, then Kepler's law, else null. parentDistance is added only in the
        /// axis branch.
        /// </summary>
        public double? CalculateDistance(EDDBInfo.Models.Spansh.Body body, double? parentDistance = null)
        {
            if (body.DistanceToArrival.HasValue)
            {
                return body.DistanceToArrival.Value;
            }

            if (body.Name == RootBody.Name)
            {
                return 0.0;
            }

            if (body.SemiMajorAxis > 0)
            {
                // Quadratic mean of the semi-major and semi-minor axis
                double semiMajor = body.SemiMajorAxis.Value;
                double eccentricity = Math.Min(1.0, body.OrbitalEccentricity ?? 0.0);
                double semiMinor = semiMajor * Math.Sqrt(1.0 - eccentricity * eccentricity);
                double meanAxis = Math.Sqrt((semiMajor * semiMajor + semiMinor * semiMinor) / 2.0);
                double lightSeconds = meanAxis * 499.004;
                return lightSeconds + (parentDistance ?? 0.0);
            }

            if (body.EarthMasses > 0 && body.OrbitalPeriod > 0 && RootBody.CelestialBody.SolarMasses > 0)
            {
                // Kepler's third law around the root body
                double bodyMass = body.EarthMasses.Value * 5.9722e24;
                double starMass = RootBody.CelestialBody.SolarMasses * 332946.0 * 5.9722e24;
                double totalMass = bodyMass + starMass;
                double periodSeconds = body.OrbitalPeriod.Value * 60.0 * 60.0 * 24.0;
                double semiMajorAxis = Math.Pow(6.67408e-11 * totalMass * periodSeconds * periodSeconds / 39.47841760435743, 1.0 / 3.0);
                double offset = RootBody.CelestialBody.SolarRadius * 20.0;
                return offset + semiMajorAxis / 299792458.0;
            }

            return null;
        }

        /// <summary>
        /// Computed once and cached: 0, unless the root's name does not fit the star pattern, other
        /// non-main stars without planet designations exist, and the name ends in a space and one
        /// capital letter, whose position from A then becomes the index.
        /// </summary>
        private int FindMainStarIndex()
        {
            if (mainStarIndex >= 0)
            {
                return mainStarIndex;
            }

            mainStarIndex = 0;
            var otherStars = StarSystem.Bodies
                .Where(b => b.IsStar && !(b.MainStar ?? false) && !IsStandardPlanetName(b.Name))
                .OrderBy(b => b.DistanceToArrival ?? 0.0)
                .ThenBy(b => b.Name)
                .ToArray();
            if (!StarRegex.IsMatch(RootBody.Name) && otherStars.Length != 0)
            {
                var letterMatch = Regex.Match(RootBody.Name, " ([A-Z])$");
                if (letterMatch.Success)
                {
                    char letter = letterMatch.Groups[1].Value[0];
                    mainStarIndex = letter - 'A';
                }
            }
            return mainStarIndex;
        }

        /// <summary>
        /// Orders the other stars as FindMainStarIndex does and skips the main index, reserving it
        /// for the root. Example: main index 1 and others S0, S1, S2 give 0, 2 and 3; null,
        /// non-star and unlisted stars give -1.
        /// </summary>
        public int FindStarIndex(OrreryBody star)
        {
            if (star == null || !star.IsStar)
            {
                return -1;
            }

            int mainIndex = FindMainStarIndex();
            if (ReferenceEquals(star, RootBody))
            {
                return mainIndex;
            }

            var otherStars = StarSystem.Bodies
                .Where(b => b.IsStar && !(b.MainStar ?? false) && !IsStandardPlanetName(b.Name))
                .OrderBy(b => b.DistanceToArrival ?? 0.0)
                .ThenBy(b => b.Name)
                .ToArray();
            for (int i = 0; i < otherStars.Length; i++)
            {
                if (otherStars[i].Name == star.Name)
                {
                    return i < mainIndex ? i : i + 1;
                }
            }
            return -1;
        }

        public bool IsStandardPlanetName(string name)
        {
            return PlanetRegex.IsMatch(name);
        }

        /// <summary>
        /// Also accepts star designations and the Barycenter prefix given by FlattenBarycenters;
        /// FindBodies leaves bodies with such names under their current parent.
        /// </summary>
        public bool IsStandardizedName(string name)
        {
            return StarRegex.IsMatch(name) || IsStandardPlanetName(name) || name.StartsWith("Barycenter ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Radial gap between total arrival distances, ignoring direction.
        /// </summary>
        private static double DistanceBetween(OrreryBody minor, OrreryBody major)
        {
            return Math.Abs(major.TotalDistanceToArrival - minor.TotalDistanceToArrival);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OrrerySystem);
        }

        /// <summary>
        /// Only the argument's IsDataAvailable is consulted; two instances without a system are
        /// equal.
        /// </summary>
        public bool Equals(OrrerySystem that)
        {
            return that != null
                && ((that.IsDataAvailable && that.StarSystem.Equals(StarSystem))
                    || (that.StarSystem == null && StarSystem == null));
        }

        /// <summary>
        /// Depends only on StarSystem, so equal instances hash alike when StarSystem's own Equals
        /// and GetHashCode agree; a null system gives 23 × 31 = 713.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 23;
            hash *= 31 + (StarSystem?.GetHashCode() ?? 0);
            return hash;
        }
        #endregion
    }
}
