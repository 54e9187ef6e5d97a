namespace EliteG19s
{
    /// <summary>
    /// Works out which vehicle the weapon bass routes belong to (each ship by its id, the SRV and
    /// the fighter by type) and names firegroups the way the game does, with letters.
    /// </summary>
    public static class BassShakerWeaponBuzzContextResolver
    {
        public static string FormatFiregroupLabel(int firegroup)
            => firegroup is >= 0 and < 26 ? $"Firegroup {(char)('A' + firegroup)}" : $"Firegroup {firegroup + 1}";

        /// <summary>Null while the game reports no vehicle.</summary>
        internal static WeaponFireBuzzContextInfo Resolve(StatusManager status)
        {
            if (status == null)
                return null;
            if (status.IsInSrv)
                return new WeaponFireBuzzContextInfo("srv:" + (status.CurrentSRVType ?? "srv").ToLowerInvariant(), "SRV");
            if (status.IsInFighter)
                return new WeaponFireBuzzContextInfo("fighter:" + (status.CurrentFighterType ?? "fighter").ToLowerInvariant(), "Fighter");
            if (string.IsNullOrEmpty(status.Ship))
                return null;
            string name = !string.IsNullOrWhiteSpace(status.ShipName) ? status.ShipName : status.Ship;
            return new WeaponFireBuzzContextInfo("ship:" + status.CurrentShipID, name);
        }
    }
}
