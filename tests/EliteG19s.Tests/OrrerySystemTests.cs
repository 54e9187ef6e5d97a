using EDDBInfo.Models.Edsm;
using EliteG19s.Orreries;
using Xunit;
using Body = EDDBInfo.Models.Spansh.Body;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;

namespace EliteG19s.Tests;

// Part 015: the orrery model built from a system's bodies and their Kepler orbits.
public class OrrerySystemTests
{
    private const double LightSecondsPerAu = 499.004;
    private static readonly DateTime Epoch = new(3310, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void BuildsTheBodyTreeAndMovesBodiesAlongTheirOrbits()
    {
        var orrery = new OrrerySystem(new StarSystem
        {
            Name = "Tau",
            Bodies =
            [
                new Body { BodyId = 0, Name = "Tau", Type = "Star", MainStar = true, SolarMasses = 1, DistanceToArrival = 0 },
                Orbiting(1, "Tau 1", 1, 365.25),
                Orbiting(2, "Tau 2", 5, 4000),
                Orbiting(3, "Tau 1 a", 0.00257, 27.3, aroundPlanet: 1),
            ],
        });

        var star = orrery.RootBody;
        var planet = star.Search("Tau 1");
        var moon = star.Search("Tau 1 a");
        Assert.Same(star, orrery.MainStar);
        Assert.Equal(new[] { "Tau 1", "Tau 2" }, star.Children.Select(c => c.Name).OrderBy(n => n));
        Assert.Same(planet, moon.Parent);
        Assert.Equal(2, moon.Level);

        var start = planet.CalculatePositionAt(Epoch);
        var quarter = planet.CalculatePositionAt(Epoch.AddDays(365.25 / 4));
        var fullTurn = planet.CalculatePositionAt(Epoch.AddDays(365.25));
        Assert.Equal(LightSecondsPerAu, start.Length, 6);
        Assert.Equal(LightSecondsPerAu, quarter.Length, 6);
        Assert.Equal(0, start.X * quarter.X + start.Y * quarter.Y + start.Z * quarter.Z, 3);
        Assert.Equal(start.X, fullTurn.X, 6);
        Assert.Equal(start.Z, fullTurn.Z, 6);

        var moonState = moon.CalculateOrbitalStateAt(Epoch.AddDays(10));
        var planetAtThatTime = planet.CalculatePositionAt(Epoch.AddDays(10));
        Assert.Equal(0.00257 * LightSecondsPerAu, moonState.RelativePosition.Length, 6);
        Assert.Equal(planetAtThatTime.X + moonState.RelativePosition.X, moonState.AbsolutePosition.X, 6);
    }

    [Fact]
    public void AnEccentricInclinedOrbitReachesPeriapsisAndApoapsisOutOfThePlane()
    {
        var orrery = new OrrerySystem(new StarSystem
        {
            Name = "Kappa",
            Bodies =
            [
                new Body { BodyId = 0, Name = "Kappa", Type = "Star", MainStar = true, SolarMasses = 1 },
                Orbiting(1, "Kappa 1", 2, 1000, eccentricity: 0.5, inclination: 30, periapsis: 90),
            ],
        });
        var planet = orrery.RootBody.Search("Kappa 1");

        var periapsis = planet.CalculatePositionAt(Epoch);
        var apoapsis = planet.CalculatePositionAt(Epoch.AddDays(500));

        Assert.Equal(1 * LightSecondsPerAu, periapsis.Length, 6);
        Assert.Equal(3 * LightSecondsPerAu, apoapsis.Length, 6);
        Assert.Equal(periapsis.Length * Math.Sin(Math.PI / 6), periapsis.Y, 3);
    }

    [Fact]
    public void ABodyWithAnUnusualNameIsPlacedInASystemWithoutParentData()
    {
        var orrery = new OrrerySystem(new StarSystem
        {
            Name = "Tau",
            Bodies =
            [
                new Body { BodyId = 0, Name = "Tau", Type = "Star", MainStar = true, SolarMasses = 1, DistanceToArrival = 0 },
                new Body { BodyId = 1, Name = "Hutton Orbital", Type = "Planet", SubType = "Rocky body", EarthMasses = 1, DistanceToArrival = 500 },
            ],
        });

        Assert.Same(orrery.RootBody, orrery.RootBody.Search("Hutton Orbital")?.Parent);
    }

    [Fact]
    public void ChildrenWithOnlySuspiciousDistancesKeepTheirDistances()
    {
        var orrery = new OrrerySystem(new StarSystem
        {
            Name = "Tau",
            Bodies =
            [
                new Body { BodyId = 0, Name = "Tau", Type = "Star", SubType = "T (Brown dwarf) Star", MainStar = true, SolarMasses = 0.05, DistanceToArrival = 0 },
                new Body { BodyId = 1, Name = "Tau 1", Type = "Planet", SubType = "Rocky body", EarthMasses = 1, DistanceToArrival = 6000 },
                new Body { BodyId = 2, Name = "Tau 2", Type = "Planet", SubType = "Rocky body", EarthMasses = 1, DistanceToArrival = 9000 },
            ],
        });

        var planets = orrery.RootBody.Children.OrderBy(c => c.Name).ToList();
        Assert.Equal(new[] { "Tau 1", "Tau 2" }, planets.Select(p => p.Name));
        Assert.All(planets, p => Assert.True(p.CelestialBody.Distance > 0, $"{p.Name} at {p.CelestialBody.Distance}"));
    }

    private static Body Orbiting(int bodyId, string name, double semiMajorAxisAu, double periodDays, double eccentricity = 0,
        int? aroundPlanet = null, double inclination = 0, double periapsis = 0) => new()
    {
        BodyId = bodyId, Name = name, Type = "Planet", SubType = "Rocky body", EarthMasses = 1, Radius = 3000,
        DistanceToArrival = semiMajorAxisAu * LightSecondsPerAu, SemiMajorAxis = semiMajorAxisAu, OrbitalPeriod = periodDays,
        OrbitalEccentricity = eccentricity, OrbitalInclination = inclination, ArgOfPeriapsis = periapsis, MeanAnomaly = 0, AscendingNode = 0,
        UpdateTime = Epoch,
        Parents = aroundPlanet is int planet ? [new Parent { Planet = planet }, new Parent { Star = 0 }] : [new Parent { Star = 0 }],
    };
}
