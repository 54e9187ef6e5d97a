/*
 * Stores the points of interest and itineraries for one body, and creates each list on its first
 * add.
 */
namespace EliteG19s.GPS;

public class WaypointsBody
{
    public List<Position> POIs { get; set; }
    public List<Itinerary> Itineraries { get; set; }


    internal void AddPOI(Position poi)
    {
        if (POIs == null)
            POIs = new List<Position>();

        // Any POI with exactly equal latitude and longitude is replaced, so adding one again moves
        // it to the end.
        POIs.RemoveAll(p => p.Latitude == poi.Latitude && p.Longitude == poi.Longitude);
        POIs.Add(poi);
    }

    internal void RemovePOI(Position poi)
    {
        if (POIs != null)
        {
            // Removes only the last match, compared with == on Position.
            int poiIndex = POIs.FindLastIndex(p => p == poi);
            if (poiIndex >= 0)
                POIs.RemoveAt(poiIndex);
        }
    }

    internal Itinerary AddItinerary(Itinerary trip)
    {
        if (Itineraries == null)
            Itineraries = new List<Itinerary>();

        // Itineraries are unique by name, so adding one with an existing name replaces it.
        Itineraries.RemoveAll(t => t.Name == trip.Name);

        Itineraries.Add(trip);

        return trip;
    }
}
