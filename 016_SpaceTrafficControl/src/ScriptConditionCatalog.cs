using System;
using System.Globalization;

namespace SpaceTrafficControl
{
	/// <summary>
	/// A time-of-day condition. Accepts UTC times in 24-hour HH:mm format
	/// and compares them with strict inequality semantics.
	/// </summary>
	internal sealed class TimeOfDayScriptCondition : ScriptCondition
	{
		private readonly TimeSpan threshold;

		private TimeOfDayScriptCondition(
			string kind,
			string expression,
			ScriptConditionOperator comparison,
			string value,
			TimeSpan threshold)
			: base(kind, expression, comparison, value)
		{
			this.threshold = threshold;
		}

		/// <summary>Compiles a time-of-day condition and validates HH:mm UTC.</summary>
		internal static ScriptCondition Parse(
			string kind,
			string expression,
			ScriptConditionOperator comparison,
			string value)
		{
			// Equality is rejected because an exact time-of-day match would hold for at most one
			// minute.
			if (comparison == ScriptConditionOperator.Equal)
			{
				throw new FormatException(
					$"Script condition '{expression}' must use '<' or '>'.");
			}
			// The exact hh:mm format needs both fields as two digits, so "7:05" and "07:05:00"
			// fail; "00:00" to "23:59" pass and the upper bound rejects anything from 24 hours up.
			if (!TimeSpan.TryParseExact(
				value,
				@"hh\:mm",
				CultureInfo.InvariantCulture,
				out TimeSpan parsed)
				|| parsed < TimeSpan.Zero
				|| parsed >= TimeSpan.FromHours(24))
			{
				throw new FormatException(
					$"Script condition '{expression}' must use a 24-hour HH:mm time.");
			}
			return new TimeOfDayScriptCondition(
				kind,
				expression,
				comparison,
				value,
				parsed);
		}

		/// <summary>Compares the authored UTC HH:mm against the current time.</summary>
		protected override bool EvaluateCore(ScriptConditionContext context)
		{
			// Strict inequality on both sides means the authored minute itself never matches; with
			// "18:00", exactly 18:00:00.000 is neither before nor after.
			return Comparison == ScriptConditionOperator.LessThan
				? context.UtcNow.TimeOfDay < threshold
				: context.UtcNow.TimeOfDay > threshold;
		}
	}

	/// <summary>Compares the current system population with a whole number.</summary>
	internal sealed class PopulationScriptCondition : ScriptCondition
	{
		private readonly long threshold;

		private PopulationScriptCondition(
			string kind,
			string expression,
			ScriptConditionOperator comparison,
			string value,
			long threshold)
			: base(kind, expression, comparison, value)
		{
			this.threshold = threshold;
		}

		internal static ScriptCondition Parse(
			string kind,
			string expression,
			ScriptConditionOperator comparison,
			string value)
		{
			if (comparison == ScriptConditionOperator.Equal)
			{
				throw new FormatException(
					$"Script condition '{expression}' must use '<' or '>'.");
			}
			// NumberStyles.None rejects signs, whitespace and separators, so "-5", " 5" and
			// "1,000" all fail and only plain digits pass.
			if (!long.TryParse(
				value,
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out long parsed)
				|| parsed < 0)
			{
				throw new FormatException(
					$"Script condition '{expression}' must use a non-negative whole-number population.");
			}
			return new PopulationScriptCondition(
				kind,
				expression,
				comparison,
				value,
				parsed);
		}

		protected override bool EvaluateCore(ScriptConditionContext context)
		{
			// A missing population makes the condition false for both '<' and '>', so it never
			// holds by default.
			return context.Population is long actual
				&& (Comparison == ScriptConditionOperator.LessThan
					? actual < threshold
					: actual > threshold);
		}
	}

	/// <summary>
	/// A condition that tests exact equality against one authored string.
	/// Kinds sharing this handler differ only in the context fact they observe.
	/// </summary>
	internal sealed class EqualityScriptCondition : ScriptCondition
	{
		private readonly string expected;
		private readonly Func<ScriptConditionContext, string> selector;

		private EqualityScriptCondition(
			string kind,
			string expression,
			string value,
			Func<ScriptConditionContext, string> selector)
			: base(kind, expression, ScriptConditionOperator.Equal, value)
		{
			this.expected = value;
			this.selector = selector;
		}

		/// <summary>
		/// Creates a strict-equality handler for one condition kind whose
		/// only semantic difference is which context fact it observes.
		/// </summary>
		/// <param name="selector">Fact to observe; a null result is treated as missing.</param>
		internal static ScriptConditionCatalog.ConditionHandler CreateHandler(
			Func<ScriptConditionContext, string> selector)
		{
			// The null check runs at handler creation, so a bad catalog entry fails at
			// registration rather than at first evaluation.
			if (selector == null)
			{
				throw new ArgumentNullException(nameof(selector));
			}
			// The handler captures one selector and returns a new condition per parse; non-'='
			// comparisons are rejected at compile time.
			return (kind, expression, comparison, value) =>
				comparison == ScriptConditionOperator.Equal
					? new EqualityScriptCondition(kind, expression, value, selector)
					: throw new FormatException(
						$"Script condition '{expression}' must use the '=' comparison.");
		}

		/// <summary>Compares exactly and case-insensitively, never contains.</summary>
		protected override bool EvaluateCore(ScriptConditionContext context)
		{
			string actual = selector(context);
			// A null fact never matches, even when the authored value is empty.
			return actual != null && string.Equals(
				actual,
				expected,
				StringComparison.OrdinalIgnoreCase);
		}
	}
}
