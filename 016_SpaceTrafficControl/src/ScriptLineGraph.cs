/*
 * Works out, from a compiled script's chain of elements, which logical lines can come first, which
 * can follow each line and which can end the script. Two builders walk the chain recursively from
 * the first element. Each stores one summary per element: the lines reached first and whether that
 * suffix can reach the end. Each also uses an active set to cut cycles. The plain builder records
 * line-to-line edges. The context builder also records, on each edge, the typed events passed
 * between the two lines. Create runs the plain builder first, because its line order sets the
 * indexes and the key set that the context results are projected onto.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpaceTrafficControl
{
	/// <summary>
	/// Models the possible successions of logical lines through a compiled
	/// script, following every authored alternative and random branch and,
	/// where allowed, a random block's skip outcome.
	/// </summary>
	internal sealed class ScriptLineGraph
	{
		/// <summary>
		/// Describes a suffix of the script as seen from outside: the lines that can be reached
		/// first, and whether some path through it can reach the end or a cut cycle.
		/// </summary>
		private sealed class FlowSummary
		{
			public List<ScriptLine> EntryLines { get; } =
				new List<ScriptLine>();

			public bool CanTerminate { get; set; }

			public void AddEntryLine(ScriptLine line)
			{
				// Duplicates are dropped with List.Contains, so the first-seen order of entry
				// lines is kept.
				if (line != null && !EntryLines.Contains(line))
				{
					EntryLines.Add(line);
				}
			}
		}

		// One reachable line together with the typed events passed on the
		// way to it.
		private sealed class ContextEntry
		{
			/// <summary>
			/// A null event list becomes an empty array, and a non-null list is copied with
			/// ToArray, so later changes to the caller's list do not show here.
			/// </summary>
			public ContextEntry(
				ScriptLine line,
				IReadOnlyList<ScriptTypedEvent> typedEvents)
			{
				Line = line;
				TypedEvents = typedEvents is null ?
					Array.Empty<ScriptTypedEvent>() :
					typedEvents.ToArray();
			}

			public ScriptLine Line { get; }
			public IReadOnlyList<ScriptTypedEvent> TypedEvents { get; }
		}

		private sealed class ContextFlowSummary
		{
			public List<ContextEntry> EntryPaths { get; } =
				new List<ContextEntry>();

			public bool CanTerminate { get; set; }

			public void AddEntryPath(
				ScriptLine line,
				IReadOnlyList<ScriptTypedEvent> typedEvents)
			{
				if (line is null)
				{
					return;
				}
				// Two paths count as the same when the line is the same object by reference and
				// the event markers match one by one, compared ordinally; distinct event objects
				// with equal markers are treated as duplicates.
				if (EntryPaths.Any(path =>
					ReferenceEquals(path.Line, line) &&
					SameEvents(path.TypedEvents, typedEvents)))
				{
					return;
				}
				EntryPaths.Add(new ContextEntry(line, typedEvents));
			}

			private static bool SameEvents(
				IReadOnlyList<ScriptTypedEvent> left,
				IReadOnlyList<ScriptTypedEvent> right)
			{
				// The count check is needed because Zip stops at the shorter list. For example,
				// [A] against [A, B] would otherwise match on A alone and be reported equal.
				return left.Count == right.Count && left
					.Zip(right, (first, second) =>
						string.Equals(
							first.Marker,
							second.Marker,
							StringComparison.Ordinal))
					.All(matches => matches);
			}
		}

		// Typed events do not cross a line; each flow carries only the events
		// between a line and its successor.
		internal sealed class ContextFlow
		{
			internal ContextFlow(
				ScriptLine line,
				IReadOnlyList<ScriptTypedEvent> typedEvents)
			{
				Line = line;
				TypedEvents = typedEvents?.ToArray() ??
					Array.Empty<ScriptTypedEvent>();
			}

			public ScriptLine Line { get; }
			public IReadOnlyList<ScriptTypedEvent> TypedEvents { get; }
		}

		private sealed class ContextFlowBuilder
		{
			/// <summary>
			/// Holds one finished summary per element, so a suffix shared by several branches is
			/// built only once; active holds the elements whose build is still in progress.
			/// </summary>
			private readonly Dictionary<ScriptElement, ContextFlowSummary>
				summaries =
					new Dictionary<ScriptElement, ContextFlowSummary>();
			private readonly HashSet<ScriptElement> active =
				new HashSet<ScriptElement>();

			public Dictionary<ScriptLine, List<ContextFlow>> Successors
			{
				get;
			} = new Dictionary<ScriptLine, List<ContextFlow>>();

			public Dictionary<ScriptLine, bool> CanTerminate
			{
				get;
			} = new Dictionary<ScriptLine, bool>();

			public ContextFlowSummary Build(ScriptElement element)
			{
				// A null element is the end of the script: it has no entry paths and can
				// terminate.
				if (element is null)
				{
					return new ContextFlowSummary { CanTerminate = true };
				}
				if (summaries.TryGetValue(
					element,
					out ContextFlowSummary cached))
				{
					return cached;
				}
				if (!active.Add(element))
				{
					// Re-entered while still being built: end this path here.
					return new ContextFlowSummary { CanTerminate = true };
				}

				ContextFlowSummary result;
				switch (element)
				{
					case ScriptLine line:
						result = BuildLine(line, line.NextElement);
						break;
					case ScriptTypedEvent typedEvent:
						result = BuildTypedEvent(typedEvent);
						break;
					// Alternatives with no lines fall through to the default case and pass
					// straight on to their next element.
					case ScriptAlternativeLines alternatives when alternatives.Lines.Count > 0:
						result = BuildAlternativeLines(alternatives);
						break;
					case ScriptRandom random:
						result = BuildRandom(random);
						break;
					default:
						result = Build(element.NextElement);
						break;
				}

				// The element leaves the active set before its result is cached, so a later visit
				// finds the cache rather than the cycle cut.
				active.Remove(element);
				summaries[element] = result;
				return result;
			}

			private ContextFlowSummary BuildLine(
				ScriptLine line,
				ScriptElement continuation)
			{
				// The line is registered before its continuation is built, so that AddSuccessor
				// finds its key. Each entry path of the tail becomes an outgoing flow, carrying
				// the events met on the way. The line's flag is then assigned rather than
				// combined: it is true only when no visible successor exists and the tail can end.
				RegisterLine(line);
				ContextFlowSummary tail = Build(continuation);
				foreach (ContextEntry path in tail.EntryPaths)
				{
					AddSuccessor(
						line,
						path.Line,
						path.TypedEvents);
				}
				CanTerminate[line] = tail.EntryPaths.Count == 0 &&
					tail.CanTerminate;
				var result = new ContextFlowSummary {
					CanTerminate = tail.CanTerminate
				};
				// The line is its own only entry, with no events before it. Events in front of it
				// are prepended by the enclosing typed-event elements as the recursion unwinds.
				result.AddEntryPath(
					line,
					Array.Empty<ScriptTypedEvent>());
				return result;
			}

			private ContextFlowSummary BuildTypedEvent(
				ScriptTypedEvent typedEvent)
			{
				// No line is registered here. The event is put in front of every entry path of its
				// tail. For example, E1 then E2 then line L gives (L, [E2]) from E2 and (L, [E1,
				// E2]) from E1.
				ContextFlowSummary tail = Build(typedEvent.NextElement);
				var result = new ContextFlowSummary {
					CanTerminate = tail.CanTerminate
				};
				foreach (ContextEntry path in tail.EntryPaths)
				{
					result.AddEntryPath(
						path.Line,
						new[] { typedEvent }
							.Concat(path.TypedEvents)
							.ToArray());
				}
				return result;
			}

			private ContextFlowSummary BuildAlternativeLines(
				ScriptAlternativeLines alternatives)
			{
				// Every alternative gets the same successors, the entry paths of the shared
				// continuation. The summary returned lists all alternatives in authored order,
				// each with no preceding events.
				foreach (ScriptLine line in alternatives.Lines)
				{
					RegisterLine(line);
				}
				ContextFlowSummary continuation = Build(alternatives.NextElement);
				var result = new ContextFlowSummary {
					CanTerminate = continuation.CanTerminate
				};
				foreach (ScriptLine line in alternatives.Lines)
				{
					foreach (ContextEntry path in continuation.EntryPaths)
					{
						AddSuccessor(
							line,
							path.Line,
							path.TypedEvents);
					}
					CanTerminate[line] = continuation.EntryPaths.Count == 0 &&
						continuation.CanTerminate;
					result.AddEntryPath(
						line,
						Array.Empty<ScriptTypedEvent>());
				}
				return result;
			}

			private ContextFlowSummary BuildRandom(ScriptRandom random)
			{
				// The summary starts empty and unable to terminate, and each branch is merged in.
				// A random block with no branches and no skip outcome therefore yields no entries
				// and cannot end.
				var result = new ContextFlowSummary();
				foreach (ScriptRandomBranch branch in random.Branches)
				{
					result = Merge(result, Build(branch.FirstElement));
				}
				// The skip outcome adds the continuation after the block's last random element.
				// For example, branches starting at L1 and L2, with a skip reaching L3, give
				// entries [L1, L2, L3].
				if (random.HasSkipOutcome)
				{
					result = Merge(
						result,
						Build(ScriptElementGraph.GetContinuation(
							random.LastRandomElement)));
				}
				return result;
			}

			/// <summary>
			/// Returns a new summary and leaves both inputs unchanged, which matters because they
			/// may be cached summaries. The first input's paths come before the second's, and
			/// duplicates are dropped.
			/// </summary>
			private static ContextFlowSummary Merge(
				ContextFlowSummary first,
				ContextFlowSummary second)
			{
				var result = new ContextFlowSummary() {
					CanTerminate = first.CanTerminate || second.CanTerminate
				};
				foreach (ContextEntry path in first.EntryPaths)
				{
					result.AddEntryPath(
						path.Line,
						path.TypedEvents);
				}
				foreach (ContextEntry path in second.EntryPaths)
				{
					result.AddEntryPath(
						path.Line,
						path.TypedEvents);
				}
				return result;
			}

			/// <summary>
			/// Registering is idempotent. The first registration adds an empty successor list and
			/// sets the termination flag to false.
			/// </summary>
			private void RegisterLine(ScriptLine line)
			{
				if (line is null || Successors.ContainsKey(line))
				{
					return;
				}
				Successors.Add(line, new List<ContextFlow>());
				CanTerminate.Add(line, false);
			}

			private void AddSuccessor(
				ScriptLine line,
				ScriptLine successor,
				IReadOnlyList<ScriptTypedEvent> typedEvents)
			{
				// Successors[line] throws KeyNotFoundException for an unregistered line, so every
				// caller registers the line before adding edges from it.
				if (successor is null)
				{
					return;
				}
				List<ContextFlow> successors = Successors[line];
				if (successors.Any(flow =>
					ReferenceEquals(flow.Line, successor) &&
					flow.TypedEvents.Count == typedEvents.Count &&
					flow.TypedEvents.Zip(typedEvents, (first, second) =>
						string.Equals(
							first.Marker,
							second.Marker,
							StringComparison.Ordinal))
						.All(matches => matches)))
				{
					return;
				}
				successors.Add(new ContextFlow(successor, typedEvents));
			}
		}

		// Reusable suffixes are memoised by script object. This keeps a normal
		// authored script linear even though a random gate can otherwise fan
		// out into many ordered paths.
		private sealed class Builder
		{
			private readonly Dictionary<ScriptElement, FlowSummary>
				summaries = new Dictionary<ScriptElement, FlowSummary>();
			private readonly HashSet<ScriptElement> active =
				new HashSet<ScriptElement>();

			/// <summary>
			/// Lines appear in order of first registration, which follows the depth-first walk. A
			/// line comes before its continuation, and random branches appear in branch order.
			/// </summary>
			public List<ScriptLine> LineOrder { get; } = new List<ScriptLine>();
			public Dictionary<ScriptLine, List<ScriptLine>> Successors
			{
				get;
			} = new Dictionary<ScriptLine, List<ScriptLine>>();
			public Dictionary<ScriptLine, bool> CanTerminate
			{
				get;
			} = new Dictionary<ScriptLine, bool>();

			public FlowSummary Build(ScriptElement element)
			{
				if (element is null)
				{
					return new FlowSummary { CanTerminate = true };
				}
				if (summaries.TryGetValue(element, out FlowSummary cached))
				{
					return cached;
				}
				if (!active.Add(element))
				{
					// Re-entered while still being built: end this path here.
					return new FlowSummary { CanTerminate = true };
				}

				FlowSummary result;
				switch (element)
				{
					case ScriptLine line:
						result = BuildLine(line, line.NextElement);
						break;
					case ScriptAlternativeLines alternatives when alternatives.Lines.Count > 0:
						result = BuildAlternativeLines(alternatives);
						break;
					case ScriptRandom random:
						result = BuildRandom(random);
						break;
					default:
						result = Build(element.NextElement);
						break;
				}

				active.Remove(element);
				summaries[element] = result;
				return result;
			}

			private FlowSummary BuildLine(
				ScriptLine line,
				ScriptElement continuation)
			{
				// Registering before building the continuation places this line ahead of the lines
				// that follow it in LineOrder.
				RegisterLine(line);
				FlowSummary tail = Build(continuation);
				foreach (ScriptLine entry in tail.EntryLines)
				{
					AddSuccessor(line, entry);
				}
				// Unlike the context builder, this ORs with the existing flag, so a line marked
				// able to terminate stays marked.
				CanTerminate[line] = CanTerminate.GetValueOrDefault(line) ||
					(tail.EntryLines.Count == 0 && tail.CanTerminate);
				// The collection initializer calls Add on the get-only EntryLines list. This puts
				// the line in directly, without AddEntryLine's null and duplicate checks.
				return new FlowSummary {
					CanTerminate = tail.CanTerminate,
					EntryLines = { line }
				};
			}

			private FlowSummary BuildAlternativeLines(
				ScriptAlternativeLines alternatives)
			{
				// All alternatives are registered before the continuation, so they come before its
				// lines in LineOrder, in authored order.
				foreach (ScriptLine line in alternatives.Lines)
				{
					RegisterLine(line);
				}
				FlowSummary continuation = Build(alternatives.NextElement);
				var result = new FlowSummary {
					CanTerminate = continuation.CanTerminate
				};
				foreach (ScriptLine line in alternatives.Lines)
				{
					foreach (ScriptLine entry in continuation.EntryLines)
					{
						AddSuccessor(line, entry);
					}
					CanTerminate[line] = CanTerminate.GetValueOrDefault(line) ||
						(continuation.EntryLines.Count == 0 &&
							continuation.CanTerminate);
					result.AddEntryLine(line);
				}
				return result;
			}

			private FlowSummary BuildRandom(ScriptRandom random)
			{
				var result = new FlowSummary();
				foreach (ScriptRandomBranch branch in random.Branches)
				{
					result = Merge(result, Build(branch.FirstElement));
				}
				if (random.HasSkipOutcome)
				{
					result = Merge(
						result,
						Build(ScriptElementGraph.GetContinuation(
							random.LastRandomElement)));
				}
				return result;
			}

			private static FlowSummary Merge(
				FlowSummary first,
				FlowSummary second)
			{
				var result = new FlowSummary() {
					CanTerminate = first.CanTerminate || second.CanTerminate
				};
				foreach (ScriptLine entry in first.EntryLines)
				{
					result.AddEntryLine(entry);
				}
				foreach (ScriptLine entry in second.EntryLines)
				{
					result.AddEntryLine(entry);
				}
				return result;
			}

			private void RegisterLine(ScriptLine line)
			{
				if (line is null || Successors.ContainsKey(line))
				{
					return;
				}
				LineOrder.Add(line);
				Successors.Add(line, new List<ScriptLine>());
				CanTerminate.Add(line, false);
			}

			private void AddSuccessor(ScriptLine line, ScriptLine successor)
			{
				// Duplicate successors are found with List.Contains, which uses Equals, where the
				// context builder compares by reference.
				if (successor is null || Successors[line].Contains(successor))
				{
					return;
				}
				// Reachability is on the line graph, not its ordered paths.
				Successors[line].Add(successor);
			}
		}

		private ScriptLineGraph(
			IReadOnlyList<ScriptLine> entryLines,
			IReadOnlyList<ScriptLine> lines,
			IReadOnlyDictionary<ScriptLine, IReadOnlyList<ScriptLine>> successors,
			IReadOnlyDictionary<ScriptLine, bool> canTerminate,
			IReadOnlyDictionary<ScriptLine, int> lineIndexes,
			IReadOnlyList<ContextFlow> contextEntryFlows,
			IReadOnlyDictionary<ScriptLine, IReadOnlyList<ContextFlow>>
				contextSuccessors,
			IReadOnlyDictionary<ScriptLine, bool> contextCanTerminate)
		{
			EntryLines = entryLines;
			Lines = lines;
			Successors = successors;
			CanTerminate = canTerminate;
			LineIndexes = lineIndexes;
			ContextEntryFlows = contextEntryFlows;
			ContextSuccessors = contextSuccessors;
			ContextCanTerminate = contextCanTerminate;
		}

		/// <summary>The script's initial logical lines, in authored route order.</summary>
		public IReadOnlyList<ScriptLine> EntryLines { get; }

		/// <summary>Every reachable logical line in compiled execution order.</summary>
		public IReadOnlyList<ScriptLine> Lines { get; }

		/// <summary>
		/// Possible next visible lines along any alternative or
		/// random-selection branch.
		/// </summary>
		public IReadOnlyDictionary<ScriptLine, IReadOnlyList<ScriptLine>> Successors { get; }

		/// <summary>True when script execution can end after the line's continuation completes.</summary>
		public IReadOnlyDictionary<ScriptLine, bool> CanTerminate { get; }
		/// <summary>Stable, collision-free zero-based index for each represented line.</summary>
		public IReadOnlyDictionary<ScriptLine, int> LineIndexes { get; }
		/// <summary>Starting lines together with the typed events that precede them.</summary>
		public IReadOnlyList<ContextFlow> ContextEntryFlows { get; }
		/// <summary>
		/// Ordered outgoing record flows for every represented line. A path
		/// with no visible continuation is reflected in
		/// <see cref="ContextCanTerminate"/>.
		/// </summary>
		public IReadOnlyDictionary<ScriptLine, IReadOnlyList<ContextFlow>>
			ContextSuccessors
		{
			get;
		}
		/// <summary>True if a line can end its path without a visible successor.</summary>
		public IReadOnlyDictionary<ScriptLine, bool> ContextCanTerminate
		{
			get;
		}

		/// <summary>
		/// Builds the reachable line graph, including each random block's
		/// skip choice.
		/// </summary>
		public static ScriptLineGraph Create(Script script)
		{
			// A null script reaches Build(null) and so yields a graph with no lines, no entry
			// lines and no edges.
			var builder = new Builder();
			FlowSummary entry = builder.Build(script?.FirstElement);
			// Each index is the line's position in LineOrder. Because RegisterLine never adds a
			// line twice, ToDictionary sees no duplicate keys and the indexes run 0..n-1.
			var lineIndexes = builder.LineOrder
				.Select((line, index) => new { line, index })
				.ToDictionary(item => item.line, item => item.index);
			// Each list is copied to an array, so the finished graph does not share the builder's
			// mutable lists.
			var successors = builder.Successors
				.ToDictionary(
					pair => pair.Key,
					pair => (IReadOnlyList<ScriptLine>)pair.Value.ToArray());
			var canTerminate = builder.CanTerminate
				.ToDictionary(pair => pair.Key, pair => pair.Value);

			// A separate builder with its own cache walks the same elements. Only this one treats
			// typed events specially; the plain builder passes them by through its default case.
			var contextBuilder = new ContextFlowBuilder();
			IReadOnlyList<ContextFlow> contextEntries = contextBuilder
				.Build(script?.FirstElement)
				.EntryPaths
				.Select(path => new ContextFlow(
					path.Line,
					path.TypedEvents))
				.ToArray();
			// Keys come from the plain builder's LineOrder. A line the context builder has no
			// entry for gets an empty flow array, and its context termination flag defaults to
			// false.
			IReadOnlyDictionary<ScriptLine, IReadOnlyList<ContextFlow>>
				contextSuccessors = builder.LineOrder.ToDictionary(
					line => line,
					line => (IReadOnlyList<ContextFlow>)(
						contextBuilder.Successors.TryGetValue(
							line,
							out List<ContextFlow> lines) ?
						lines.ToArray() :
						Array.Empty<ContextFlow>()));
			IReadOnlyDictionary<ScriptLine, bool> contextCanTerminate =
				builder.LineOrder.ToDictionary(
					line => line,
					line => contextBuilder.CanTerminate.GetValueOrDefault(line));

			// The entry lines are those of the plain builder's summary for the first element, in
			// the order they were found.
			return new ScriptLineGraph(
				entry.EntryLines.ToArray(),
				builder.LineOrder.ToArray(),
				successors,
				canTerminate,
				lineIndexes,
				contextEntries,
				contextSuccessors,
				contextCanTerminate);
		}
	}
}
