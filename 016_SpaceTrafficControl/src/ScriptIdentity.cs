using System.Globalization;
using System.Linq;

namespace SpaceTrafficControl
{
	/// <summary>
	/// Derives the durable fingerprint that binds learned script behaviour to
	/// its author-defined identity across restarts.
	/// </summary>
	internal static class ScriptIdentity
	{
		internal static string Create(Script script)
		{
			if (script == null) { return null; }
			// Route paths and their steps are joined in enumeration order, so reordering them
			// changes the fingerprint; a script without route metadata contributes an empty route
			// part.
			string routeData = script.RouteMetadata == null
				? string.Empty
				: string.Join(
					";",
					script.RouteMetadata.Paths.Select(path =>
					$"{path.PathId}:{path.RouteFamily}:{string.Join(",", path.Steps.Select(step =>
						$"{step.StepId}={step.Order.ToString(CultureInfo.InvariantCulture)}:{step.Kind}:{step.StableKey}"))}"));
			// The "script-identity-v2" tag is part of the hashed material; changing it changes
			// every stored fingerprint.
			return "script-" + Navigation.WorldRevisionSeed.ComputeHashHex(
				Navigation.WorldRevisionSeed.BuildMaterial(
				"script-identity-v2",
				ScriptCanonicalIdentity.Create(script),
				routeData));
		}
	}
}
