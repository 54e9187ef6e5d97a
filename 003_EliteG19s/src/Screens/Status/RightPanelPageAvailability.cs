/*
 * Records which right-hand status panel pages can be shown and the order they appear in. The
 * constructors all funnel into one that stores the flags and builds a read-only page list once.
 * The overloads that take position data derive GPS availability through
 * GpsAutoShowController.IsGpsPageAvailable. Equality and hashing use the flags alone, since the
 * list is built from them.
 */
namespace EliteG19s.Screens.Status
{
    using EliteG19s.JournalHandlers;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using ModelPosition = EliteG19s.GPS.Position;

    internal sealed class RightPanelPageAvailability : IEquatable<RightPanelPageAvailability>
    {
        /// <summary>
        /// Built once in the constructor from the flags and never changed afterwards.
        /// </summary>
        private readonly ReadOnlyCollection<RightPanelPage> availablePages;

        /// <summary>
        /// These shorter overloads switch orrery or GPS off by passing false for them.
        /// </summary>
        public RightPanelPageAvailability(bool media, bool route, bool news)
            : this(media, route, orrery: false, news, gpsAvailable: false, gpsTrailAvailable: false)
        {
        }

        public RightPanelPageAvailability(bool media, bool route, bool orrery, bool news)
            : this(media, route, orrery, news, gpsAvailable: false, gpsTrailAvailable: false)
        {
        }

        public RightPanelPageAvailability(bool media, bool route, bool orrery, bool news,
            bool gpsAvailable, bool gpsTrailAvailable = false)
        {
            Media = media;
            Route = route;
            Orrery = orrery;
            News = news;
            Gps = gpsAvailable;
            // A trail page requires GPS, so gpsTrailAvailable true with gpsAvailable false still
            // gives GpsTrail false.
            GpsTrail = gpsAvailable && gpsTrailAvailable;
            availablePages = new ReadOnlyCollection<RightPanelPage>(
                BuildAvailablePages(media, route, orrery, news, GpsTrail));
        }

        /// <summary>
        /// Sets Gps from the position check with the SRV and on-foot flags set to false; GpsTrail
        /// stays false through the default argument.
        /// </summary>
        public RightPanelPageAvailability(bool media, bool route, bool orrery, bool news,
            bool hasLatLong, ModelPosition currentPosition)
            : this(media, route, orrery, news, GpsAutoShowController.IsGpsPageAvailable(
                hasLatLong,
                currentPosition,
                isInSrv: false,
                isOnFootOnPlanet: false))
        {
        }

        /// <summary>
        /// Passes the same position-check result as both GPS and trail availability, so in this
        /// overload GpsTrail always equals Gps.
        /// </summary>
        public RightPanelPageAvailability(bool media, bool route, bool orrery, bool news,
            bool hasLatLong, ModelPosition currentPosition, bool isInSrv, bool isOnFootOnPlanet)
            : this(media, route, orrery, news, GpsAutoShowController.IsGpsPageAvailable(
                hasLatLong,
                currentPosition,
                isInSrv,
                isOnFootOnPlanet),
                GpsAutoShowController.IsGpsPageAvailable(
                hasLatLong,
                currentPosition,
                isInSrv,
                isOnFootOnPlanet))
        {
        }

        public bool Media { get; }

        public bool Route { get; }

        public bool Orrery { get; }

        public bool News { get; }

        public bool Gps { get; }

        public bool GpsAvailable => Gps;

        public bool GpsTrail { get; }

        /// <summary>
        /// True when at least one page made it into the list; an instance with only Gps set counts
        /// as not visible, because Gps adds no list entry.
        /// </summary>
        public bool IsVisible => availablePages.Count > 0;

        public IReadOnlyList<RightPanelPage> AvailablePages => availablePages;

        /// <summary>
        /// Answers from the flags rather than the list, so Gps can report true here while not
        /// appearing in AvailablePages; unknown pages give false.
        /// </summary>
        public bool Contains(RightPanelPage page)
        {
            return page switch
            {
                RightPanelPage.Media => Media,
                RightPanelPage.Route => Route,
                RightPanelPage.Orrery => Orrery,
                RightPanelPage.News => News,
                RightPanelPage.Gps => Gps,
                RightPanelPage.GpsTrail => GpsTrail,
                _ => false
            };
        }

        public bool Equals(RightPanelPageAvailability other)
        {
            return other is not null
                && Media == other.Media
                && Route == other.Route
                && Orrery == other.Orrery
                && News == other.News
                && Gps == other.Gps
                && GpsTrail == other.GpsTrail;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RightPanelPageAvailability);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Media, Route, Orrery, News, Gps, GpsTrail);
        }

        /// <summary>
        /// Adds pages in the fixed order Media, Orrery, GpsTrail, Route, News, whatever the
        /// constructor argument order; the capacity of 5 is the largest number of entries it can
        /// add.
        /// </summary>
        private static List<RightPanelPage> BuildAvailablePages(bool media, bool route, bool orrery,
            bool news, bool gpsTrailAvailable)
        {
            var pages = new List<RightPanelPage>(5);
            if (media)
            {
                pages.Add(RightPanelPage.Media);
            }
            if (orrery)
            {
                pages.Add(RightPanelPage.Orrery);
            }
            if (gpsTrailAvailable)
            {
                pages.Add(RightPanelPage.GpsTrail);
            }
            if (route)
            {
                pages.Add(RightPanelPage.Route);
            }
            if (news)
            {
                pages.Add(RightPanelPage.News);
            }
            return pages;
        }
    }
}
