namespace EliteG19s.Exobiology
{
    /// <summary>
    /// A single exobiology genus that could plausibly be present on a body,
    /// together with its sample-value range.
    /// </summary>
    public record ExobioPrediction(
        string GenusCodex,      /* Elite journal Genus code, e.g. "$Codex_Ent_Stratum_01_Name;" */
        string GenusLocalised,  /* Commander-facing name */
        long   MinValue,        /* Minimum sample value */
        long   MaxValue);       /* Maximum sample value */
}
