using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
	/// <summary>
	/// Base class for nodes in the scenario script tree.
	///
	/// Concrete elements should override <see cref="Execute"/> to describe what actually happens when the
	/// scheduler reaches them. Traversal heuristics should use <see cref="GetNextElement(Flight)"/> rather than
	/// assuming every element only has a fixed <see cref="NextElement"/>.
	/// </summary>
	public abstract class ScriptElement
	{
		public ScriptElement? NextElement {get; internal set;} = null;

		/// <summary>
		/// Overrides may choose a successor per flight. The base always returns NextElement.
		/// </summary>
		public virtual ScriptElement? GetNextElement(Flight flight)
		{
			return NextElement;
		}

		public virtual async Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status)
		{
			await Task.CompletedTask;
		}

		public virtual long GetDelay(Random rnd)
		{
			// Convert between seconds and Stopwatch ticks correctly, using base class default of 5 seconds per sentence (2.5 seconds on average delay).
			long ticks_per_second = Stopwatch.Frequency;
			// NextDouble is in [0, 1), so the delay is never a full 5 seconds. With Frequency
			// 10,000,000 and a draw of 0.5, the delay is 25,000,000 ticks.
			return (long)(ticks_per_second * (rnd.NextDouble() * 5));
		}

		/// <summary>
		/// This delegates so that subclasses overriding only GetDelay(Random) still take effect
		/// here.
		/// </summary>
		public virtual long GetDelay(Flight flight, Random rnd)
		{
			return GetDelay(rnd);
		}
	}
}
