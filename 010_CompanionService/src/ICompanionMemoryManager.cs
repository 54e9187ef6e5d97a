/*
 * Declares ship lookups by fdName and a check that ship data exists.
 */
namespace CompanionService
{
    public interface ICompanionMemoryManager
    {
        bool HasShipData();
        string GetShipNameByFdName(string fdName);
        string GetShipSizeByFdName(string fdName);
    }
}
