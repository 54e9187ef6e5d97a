/*
 * Immutable snapshot of everything the right panel can show: media, route, orrery and up to three
 * usable headlines. It also holds the page availability derived from them plus two GPS flags, and
 * a selected page. Every constructor ends in the main one, which checks the requested page against
 * availability and otherwise picks SelectDefault's choice, possibly null. The Update methods merge
 * new snapshots into a previous state and choose the selection through SelectUpdatedPage. The
 * static comparison helpers tell LargeStatusRightPanelScene whether its current page scene can be
 * kept or updated in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EliteG19s.GPS;
using EliteG19s.JournalHandlers;

namespace EliteG19s.Screens.Status;

internal sealed class LargeStatusRightPanelState : IEquatable<LargeStatusRightPanelState>
{
    /// <summary>
    /// Shared read-only empty list used whenever headlines are null.
    /// </summary>
    private static readonly IReadOnlyList<NewsHeadlineSnapshot> EmptyHeadlines =
        new List<NewsHeadlineSnapshot>().AsReadOnly();

    public static LargeStatusRightPanelState Empty { get; }
        = new(MediaSnapshot.Empty, NavigationRouteSnapshot.Empty, null);

    /// <summary>
    /// Uses an empty orrery snapshot, which leaves the orrery flag to
    /// LargeStatusOrrerySnapshot.Empty.
    /// </summary>
    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        RightPanelPage? selectedPage = null,
        bool gpsAvailable = false,
        bool gpsTrailAvailable = false)
        : this(media, route, LargeStatusOrrerySnapshot.Empty, headlines,
               selectedPage, gpsAvailable, gpsTrailAvailable)
    {
    }

    /// <summary>
    /// Null snapshots are replaced by their Empty instances, so later code never null-checks them.
    /// News counts as available once at least one usable headline survives normalization.
    /// </summary>
    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        RightPanelPage? selectedPage = null,
        bool gpsAvailable = false,
        bool gpsTrailAvailable = false)
    {
        Media = media ?? MediaSnapshot.Empty;
        Route = route ?? NavigationRouteSnapshot.Empty;
        Orrery = orrery ?? LargeStatusOrrerySnapshot.Empty;
        Headlines = NormalizeHeadlines(headlines);
        Availability = new RightPanelPageAvailability(
            Media.IsAvailable,
            Route.IsAvailable,
            Orrery.IsAvailable,
            Headlines.Count > 0,
            gpsAvailable,
            gpsTrailAvailable);
        SelectedPage = PreserveSelection(selectedPage, Availability);
    }

    /// <summary>
    /// Only position decides GPS availability here: SRV and on-foot are passed as false, and the
    /// trail page stays unavailable.
    /// </summary>
    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        RightPanelPage? selectedPage = null)
        : this(media, route, LargeStatusOrrerySnapshot.Empty, headlines,
               selectedPage, GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, false, false), false)
    {
    }

    /// <summary>
    /// Both the compass flag and the trail flag get the same computed value.
    /// </summary>
    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        bool isInSrv,
        bool isOnFootOnPlanet,
        RightPanelPage? selectedPage = null)
        : this(media, route, LargeStatusOrrerySnapshot.Empty, headlines,
               selectedPage, GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet),
               GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet))
    {
    }

    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        RightPanelPage? selectedPage = null)
        : this(media, route, orrery, headlines,
               selectedPage, GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, false, false), false)
    {
    }

    public LargeStatusRightPanelState(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        bool isInSrv,
        bool isOnFootOnPlanet,
        RightPanelPage? selectedPage = null)
        : this(media, route, orrery, headlines,
               selectedPage, GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet),
               GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet))
    {
    }

    public MediaSnapshot Media { get; }
    public NavigationRouteSnapshot Route { get; }
    public LargeStatusOrrerySnapshot Orrery { get; }
    public LargeStatusOrrerySnapshot OrrerySnapshot => Orrery;
    public IReadOnlyList<NewsHeadlineSnapshot> Headlines { get; }
    public RightPanelPageAvailability Availability { get; }
    public IReadOnlyList<RightPanelPage> AvailablePages => Availability.AvailablePages;
    public bool IsGpsPageAvailable => Availability.GpsAvailable;
    public bool IsGpsTrailPageAvailable => Availability.GpsTrail;
    public RightPanelPage? SelectedPage { get; }
    public bool IsVisible => Availability.IsVisible;
    public bool IsEmpty => !IsVisible;

    public bool IsPageAvailable(RightPanelPage page)
        => Availability.Contains(page);

    /// <summary>
    /// Priority order: Media, Orrery, GpsTrail, Route, News. The Gps compass page is never chosen
    /// by default, and null comes back when nothing is available.
    /// </summary>
    public static RightPanelPage? SelectDefault(RightPanelPageAvailability availability)
    {
        if (availability == null)
        {
            return null;
        }

        if (availability.Media)
        {
            return RightPanelPage.Media;
        }

        if (availability.Orrery)
        {
            return RightPanelPage.Orrery;
        }

        if (availability.GpsTrail)
        {
            return RightPanelPage.GpsTrail;
        }

        if (availability.Route)
        {
            return RightPanelPage.Route;
        }

        if (availability.News)
        {
            return RightPanelPage.News;
        }

        return null;
    }

    /// <summary>
    /// An available requested page is kept; otherwise the default choice is used, including when no
    /// page is requested.
    /// </summary>
    public static RightPanelPage? PreserveSelection(RightPanelPage? selectedPage, RightPanelPageAvailability availability)
    {
        if (availability == null)
        {
            return null;
        }

        if (selectedPage.HasValue && availability.Contains(selectedPage.Value))
        {
            return selectedPage;
        }

        return SelectDefault(availability);
    }

    public static LargeStatusRightPanelState Capture(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        RightPanelPage? selectedPage = null,
        bool gpsAvailable = false,
        bool gpsTrailAvailable = false)
        => new LargeStatusRightPanelState(
            media,
            route,
            LargeStatusOrrerySnapshot.Empty,
            headlines,
            selectedPage,
            gpsAvailable,
            gpsTrailAvailable);

    public static LargeStatusRightPanelState Capture(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        RightPanelPage? selectedPage = null,
        bool gpsAvailable = false,
        bool gpsTrailAvailable = false)
        => new LargeStatusRightPanelState(
            media,
            route,
            orrery,
            headlines,
            selectedPage,
            gpsAvailable,
            gpsTrailAvailable);

    /// <summary>
    /// Same as the orrery overload with headlines and orrery swapped in the parameter order.
    /// </summary>
    public static LargeStatusRightPanelState Capture(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        LargeStatusOrrerySnapshot orrery,
        RightPanelPage? selectedPage = null,
        bool gpsAvailable = false,
        bool gpsTrailAvailable = false)
        => Capture(
            media,
            route,
            orrery,
            headlines,
            selectedPage,
            gpsAvailable,
            gpsTrailAvailable);

    public static LargeStatusRightPanelState Capture(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        RightPanelPage? selectedPage = null)
        => new LargeStatusRightPanelState(
            media,
            route,
            headlines,
            hasLatLong,
            currentPosition,
            selectedPage);

    public static LargeStatusRightPanelState Capture(
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        RightPanelPage? selectedPage = null)
        => new LargeStatusRightPanelState(
            media,
            route,
            orrery,
            headlines,
            hasLatLong,
            currentPosition,
            selectedPage);

    /// <summary>
    /// Passes null orrery and null GPS flags, so the previous orrery snapshot and both GPS flags
    /// are kept.
    /// </summary>
    public static LargeStatusRightPanelState Update(
        LargeStatusRightPanelState previous,
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        IEnumerable<NewsHeadlineSnapshot>? headlines)
        => Update(
            previous,
            media,
            route,
            null!,
            headlines,
            default(bool?),
            default(bool?));

    /// <summary>
    /// Any null argument keeps the previous value. Example: a new media snapshot with everything
    /// else null changes only media and its availability. The state is first built with the old
    /// selection, then replaced by SelectUpdatedPage's choice.
    /// </summary>
    public static LargeStatusRightPanelState Update(
        LargeStatusRightPanelState previous,
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool? gpsAvailable = null,
        bool? gpsTrailAvailable = null)
    {
        var state = previous ?? Empty;
        var next = new LargeStatusRightPanelState(
            media ?? state.Media,
            route ?? state.Route,
            orrery ?? state.Orrery,
            headlines ?? state.Headlines,
            state.SelectedPage,
            gpsAvailable ?? state.Availability.GpsAvailable,
            gpsTrailAvailable ?? state.Availability.GpsTrail);

        return next.WithSelection(SelectUpdatedPage(state, next));
    }

    /// <summary>
    /// This overload always sets the trail flag to false, even if the previous state had it.
    /// </summary>
    public static LargeStatusRightPanelState Update(
        LargeStatusRightPanelState previous,
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition)
        => Update(
            previous,
            media,
            route,
            orrery,
            headlines,
            gpsAvailable: GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, false, false),
            gpsTrailAvailable: false);

    public static LargeStatusRightPanelState Update(
        LargeStatusRightPanelState previous,
        MediaSnapshot media,
        NavigationRouteSnapshot route,
        LargeStatusOrrerySnapshot orrery,
        IEnumerable<NewsHeadlineSnapshot>? headlines,
        bool hasLatLong,
        Position currentPosition,
        bool isInSrv,
        bool isOnFootOnPlanet)
        => Update(
            previous,
            media,
            route,
            orrery,
            headlines,
            gpsAvailable: GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet),
            gpsTrailAvailable: GpsAutoShowController.IsGpsPageAvailable(hasLatLong, currentPosition, isInSrv, isOnFootOnPlanet));

    /// <summary>
    /// Picks the selection after an update by comparing old and new availability. Only pages that
    /// just became available can take over, so a page the user picked persists while it stays
    /// available.
    /// </summary>
    internal static RightPanelPage? SelectUpdatedPage(
        LargeStatusRightPanelState? previous,
        LargeStatusRightPanelState? next)
    {
        if (next == null)
        {
            return null;
        }

        if (previous == null)
        {
            return SelectDefault(next.Availability);
        }

        // True when the previous state was on the compass page or the trail page.
        var selectingGpsPage = previous.SelectedPage == RightPanelPage.Gps ||
                               previous.SelectedPage == RightPanelPage.GpsTrail;
        // Losing GPS while on a GPS page falls back to the default page. This check looks only at
        // the compass flag.
        if (selectingGpsPage &&
            previous.Availability.GpsAvailable &&
            !next.Availability.GpsAvailable)
        {
            return SelectDefault(next.Availability);
        }

        var preserveSelectedPage = selectingGpsPage
                                   && next.Availability.Contains(previous.SelectedPage!.Value);

        // A newly available trail page takes over every other page, including a GPS page that
        // would have been preserved.
        if (!previous.Availability.GpsTrail && next.Availability.GpsTrail)
        {
            return RightPanelPage.GpsTrail;
        }

        // Example: previously on News, the orrery becomes available, and the result is Orrery.
        // Previously on Media, a route appears, and Media stays while it remains available.
        if (!preserveSelectedPage)
        {
            if (!previous.Availability.Media && next.Availability.Media)
            {
                return RightPanelPage.Media;
            }

            if (!previous.Availability.Orrery && next.Availability.Orrery &&
                (previous.SelectedPage == RightPanelPage.Route ||
                 previous.SelectedPage == RightPanelPage.News))
            {
                return RightPanelPage.Orrery;
            }

            if (!previous.Availability.Route && next.Availability.Route &&
                previous.SelectedPage != RightPanelPage.Media)
            {
                return RightPanelPage.Route;
            }
        }

        // With no takeover rule matching, the old page is kept if still available, else the
        // default is chosen.
        return PreserveSelection(previous.SelectedPage, next.Availability);
    }

    /// <summary>
    /// Needs an unchanged, non-null selection whose content compares equal. The GPS pages always
    /// count as unchanged because their scenes take no data from this state.
    /// </summary>
    internal static bool CanPreserveSelectedPageState(
        LargeStatusRightPanelState previous,
        LargeStatusRightPanelState next)
        => previous != null &&
           next != null &&
           previous.SelectedPage == next.SelectedPage &&
           next.SelectedPage is RightPanelPage page &&
           page switch
           {
               RightPanelPage.Media => previous.Media.DisplayContentEquals(next.Media),
               RightPanelPage.Route => Equals(previous.Route, next.Route),
               RightPanelPage.Orrery => Equals(previous.Orrery, next.Orrery),
               RightPanelPage.News => previous.Headlines.SequenceEqual(next.Headlines),
               RightPanelPage.Gps or RightPanelPage.GpsTrail => true,
               _ => false
           };

    /// <summary>
    /// Both states must be on the orrery page with the same model identity. The snapshots
    /// themselves may differ.
    /// </summary>
    internal static bool CanUpdateSelectedOrreryPageInPlace(
        LargeStatusRightPanelState previous,
        LargeStatusRightPanelState next)
        => previous != null &&
           previous.SelectedPage == RightPanelPage.Orrery &&
           next != null &&
           next.SelectedPage == RightPanelPage.Orrery &&
           previous.Orrery.HasSameModelIdentity(next.Orrery);

    internal static bool CanPreserveSelectedPageScene(
        LargeStatusRightPanelState previous,
        LargeStatusRightPanelState next)
        => CanPreserveSelectedPageState(previous, next) ||
           CanUpdateSelectedOrreryPageInPlace(previous, next);

    /// <summary>
    /// Reports a change when either state is null, the selection or the page list differs, or the
    /// selected page's content cannot be preserved.
    /// </summary>
    internal static bool HasSelectedPageContentChanged(
        LargeStatusRightPanelState previous,
        LargeStatusRightPanelState next)
    {
        if (previous == null ||
            next == null ||
            previous.SelectedPage != next.SelectedPage)
        {
            return true;
        }

        if (!previous.AvailablePages.SequenceEqual(next.AvailablePages))
        {
            return true;
        }

        return !CanPreserveSelectedPageState(previous, next);
    }

    /// <summary>
    /// Goes through the main constructor, so a page that is not available is replaced by the
    /// default instead of being stored.
    /// </summary>
    public LargeStatusRightPanelState WithSelection(RightPanelPage? selectedPage)
        => new(
            Media,
            Route,
            Orrery,
            Headlines,
            selectedPage,
            Availability.GpsAvailable,
            Availability.GpsTrail);

    /// <summary>
    /// Headline order matters, and the selection is part of equality.
    /// </summary>
    public bool Equals(LargeStatusRightPanelState? other)
    {
        return other != null
               && Equals(Media, other.Media)
               && Equals(Route, other.Route)
               && Equals(Orrery, other.Orrery)
               && Equals(Availability, other.Availability)
               && SelectedPage == other.SelectedPage
               && Headlines.SequenceEqual(other.Headlines);
    }

    public override bool Equals(object? obj) => Equals(obj as LargeStatusRightPanelState);

    /// <summary>
    /// Headlines are added in order, matching the SequenceEqual check in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Media);
        hash.Add(Route);
        hash.Add(Orrery);
        hash.Add(Availability);
        hash.Add(SelectedPage);
        foreach (var headline in Headlines)
        {
            hash.Add(headline);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Drops null and unusable headlines and keeps the first three survivors in their original
    /// order. Example: five headlines with the second unusable keep the first, third and fourth.
    /// </summary>
    private static IReadOnlyList<NewsHeadlineSnapshot> NormalizeHeadlines(IEnumerable<NewsHeadlineSnapshot>? headlines)
    {
        if (headlines == null)
        {
            return EmptyHeadlines;
        }

        var normalized = headlines
            .Where(headline => headline?.IsUsable == true)
            .Take(3)
            .ToList();
        return normalized.AsReadOnly();
    }
}
