using System.Text.Json;
using System.Text.Json.Serialization;

namespace EDDBInfo;

/// <summary>
/// Represents a single populated system from the Spansh dumps
/// </summary>
public class PopulatedSystemRecord
{
    /// <summary>
    /// Unique 64-bit system identifier
    /// </summary>
    public long Id64 { get; set; }
    
    /// <summary>
    /// X coordinate in galactic space (ly)
    /// </summary>
    public decimal X { get; set; }
    
    /// <summary>
    /// Y coordinate in galactic space (ly)
    /// </summary>
    public decimal Y { get; set; }
    
    /// <summary>
    /// Z coordinate in galactic space (ly)
    /// </summary>
    public decimal Z { get; set; }
}
