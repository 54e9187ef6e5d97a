using EDDBInfo.Models.Spansh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
	/// <summary>
	/// Scenario script: its conditions decide whether it applies to a flight, and its Probability
	/// weights its selection against other matching scripts. Spoken steps hang off FirstElement.
	/// </summary>
	public class Script
	{
		public ScriptElement? FirstElement { get; internal set; } = null;

		/// <summary>
		/// Source path used to discover this script.
		/// </summary>
		public string? SourceName { get; internal set; }

		/// <summary>
		/// Line number in <see cref="SourceName"/> where this script starts.
		/// </summary>
		public int SourceLineNumber { get; internal set; }

		/// <summary>
		/// Explicit scenario categories declared with <c>@category(...)</c>.
		/// </summary>
		public IReadOnlyList<string> CategoryDeclarations => categoryDeclarations;

		/// <summary>
		/// Effective category metadata, using explicit declarations first and legacy markers as fallback.
		/// </summary>
		public ScriptCategoryResolution CategoryMetadata => ScriptCategoryResolver.Resolve(this);

		/// <summary>
		/// The primary scenario category for this script when one can be resolved.
		/// </summary>
		public ScriptCategory? Category => CategoryMetadata.Category;

		/// <summary>
		/// Precomputed hop metadata for Spansh-derived scripts, when available.
		/// </summary>
		public ScriptRouteMetadata? RouteMetadata { get; private set; }

		/// <summary>
		/// Human-readable route parsing error, when route metadata was expected but could not be parsed.
		/// </summary>
		public string? RouteMetadataError { get; private set; }

		/// <summary>
		/// Identifier of this script.
		/// </summary>
		public string ScriptId => ScriptIdentity.Create(this);

		/// <summary>
		/// Canonical signature of this script's content.
		/// </summary>
		public string CanonicalSignature => ScriptCanonicalIdentity.Create(this);
		public List<Func<Flight, StarSystem, bool>> Conditions { get; private set; } = new List<Func<Flight, StarSystem, bool>>();
		public List<string> Labels { get; private set; } = new List<string>();
		private readonly List<string> categoryDeclarations = new List<string>();
		/// <summary>
		/// Scripts without an explicit weight default to 1.0 and so weigh equally.
		/// </summary>
		public double Probability { get; internal set; } = 1.0; // probability of this script being chosen compared to the others (which are summed and used to select a script using "randomness" metric)
		public Script()
		{
			// default constructor
		}
		public void AddCondition(Func<Flight, StarSystem, bool> predicate)
		{
			Conditions.Add(predicate);
		}
		public void AddLabel(string label)
		{
			Labels.Add(label);
		}

		/// <summary>
		/// Record an explicit category declaration parsed from script authoring syntax.
		/// </summary>
		internal void AddCategoryDeclaration(string? declaration)
		{
			// Null is stored as an empty string, so the list never holds null and keeps one entry
			// per declaration.
			categoryDeclarations.Add(declaration ?? string.Empty);
		}

		/// <summary>
		/// Store hop metadata computed during Spansh materialization.
		/// </summary>
		internal void SetRouteMetadata(ScriptRouteMetadata? metadata, string? error = null)
		{
			RouteMetadata = metadata;
			// A whitespace-only error counts as no error. Passing metadata without an error clears
			// any earlier error.
			RouteMetadataError = string.IsNullOrWhiteSpace(error) ? null : error.Trim();
		}

		/// <summary>
		/// Record where this script came from on disk so authoring/debug surfaces can map back to source.
		/// </summary>
		internal void SetSourceLocation(string? sourceName, int lineNumber)
		{
			SourceName = sourceName;
			SourceLineNumber = lineNumber;
		}

		public bool Matches(Flight flight, StarSystem currentSystem)
		{
			// All returns true on an empty list, so a script with no conditions matches every
			// flight. Evaluation stops at the first false predicate, so later predicates may not
			// run.
			return Conditions.All(predicate => predicate(flight, currentSystem)); // Check if all conditions are met
		}
	}
}
