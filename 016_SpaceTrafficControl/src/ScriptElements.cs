/*
 * Defines script elements for delays, random branching and alternative lines. A random block is
 * built by appending elements with SetNextRandomElement to the branch opened by the constructor or
 * by StartBranch. SetContinuation then links each branch's tail to whatever follows the block.
 * ScriptRandom and ScriptAlternativeLines throw when executed, so they must be resolved into plain
 * elements before a route runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace SpaceTrafficControl
{
	public class ScriptDelay(int minDelay, int maxDelay) : ScriptElement
	{
		private readonly int _minDelay = minDelay;
		private readonly int _maxDelay = maxDelay;

		/// <summary>
		/// The upper bound of Random.Next is exclusive, so (2, 5) yields 2 to 4 seconds, converted
		/// to Stopwatch ticks. Equal bounds return that value, and min above max throws.
		/// </summary>
		public override long GetDelay(Random rnd) =>
			rnd.Next(_minDelay, _maxDelay) * Stopwatch.Frequency;

		public override string ToString() =>
			$"Delay: {_minDelay} - {_maxDelay} seconds";
	}

	public class ScriptRandom : ScriptElement
	{
		private readonly Guid guid = Guid.NewGuid();
		private readonly List<ScriptRandomBranch> branches = [];
		private ScriptRandomBranch? currentBranch;

		public double Probability { get; private set; }

		public IReadOnlyList<ScriptRandomBranch> Branches => branches;
		internal ScriptElement? LastRandomElement => currentBranch?.LastElement;
		/// <summary>
		/// This is true, for example, for branches of 0.3 and 0.5 with no else branch, since their
		/// sum of 0.8 is below 1.
		/// </summary>
		internal bool HasSkipOutcome =>
			branches.Count == 1 && !branches[0].IsElse ||
			!branches.Any(branch => branch.IsElse) &&
			branches.Sum(branch => branch.Probability) < 1;

		public ScriptRandom(double probability)
		{
			Probability = probability;
			StartBranch(probability, isElse: false);
		}

		/// <summary>
		/// Only the first branch's probability is compared, so 0.7 with a value of 0.8 skips.
		/// </summary>
		internal bool ShouldSkip(double randomValue) => randomValue > Probability;

		public override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status) =>
			throw new InvalidOperationException("ScriptRandom must be resolved before route execution.");

		public override ScriptElement? GetNextElement(Flight flight)
		{
			// Without this block's guid in the flight state, the flight enters the first branch.
			if (!flight.State.TryGetValue(guid, out _))
				return NextElement;

			return ScriptElementGraph.GetContinuation(LastRandomElement);
		}

		public void SetNextRandomElement(ScriptElement elt)
		{
			// The constructor always opens a branch, so currentBranch is set here.
			if (currentBranch.LastElement is not null)
			{
				currentBranch.LastElement.NextElement = elt;
			}
			else
			{
				currentBranch.FirstElement = elt;
				if (currentBranch == branches[0])
					NextElement = elt;
			}

			currentBranch.LastElement = ScriptElementGraph.GetStructuralTail(elt);
		}

		internal void StartBranch(double probability, bool isElse)
		{
			currentBranch = new ScriptRandomBranch(probability, isElse);
			branches.Add(currentBranch);
		}

		internal void SetContinuation(ScriptElement continuation)
		{
			// Branches that received no elements have no tail and are skipped.
			foreach (var branch in branches)
			{
				if (branch.LastElement is not null)
					branch.LastElement.NextElement = continuation;
			}
		}

		public override string ToString() => $"Random: {Probability * 100}%";
	}

	public sealed class ScriptRandomBranch
	{
		internal ScriptRandomBranch(double probability, bool isElse)
		{
			Probability = probability;
			IsElse = isElse;
		}

		public double Probability { get; }
		public bool IsElse { get; }
		public ScriptElement? FirstElement { get; internal set; }
		internal ScriptElement? LastElement { get; set; }
	}

	public class ScriptAlternativeLines : ScriptElement
	{
		public List<ScriptLine> Lines { get; } = [];

		public override Task Execute(Flight flight, TrafficManager trafficManager, FlightStatus status) =>
			throw new InvalidOperationException("ScriptAlternativeLines must be resolved before route execution.");

		public override string ToString() => "Alternative Lines: " + string.Join(", ", Lines.Select(l => l.ToString()));
	}
}
