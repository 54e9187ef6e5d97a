namespace SpaceTrafficControl
{
	/// <summary>
	/// Abstract base class for all script line elements.
	/// </summary>
	/// <remarks>
	/// This class serves as the base for all elements that can be part of a script line. Unlike the <see cref="ScriptElement"/> class, which is part of the linked list of script elements, this class is part of a list of elements that can be combined to create a full script line, with individual pieces of the line reusable elsewhere using little additional memory, while still being able to customize the line at runtime.
	/// 
	/// The <see cref="GenerateText"/> method is executed when generating text for a full script <b>line</b>, to customize the text at runtime, based on internal or external state. This is necessary to avoid duplicating a lot of code for each line, since the line parts vary widely and are highly dynamic.
	/// </remarks>
	public abstract class ScriptLineElement
	{
		/// <summary>
		/// Speakable and printable text may differ, for example when one carries pronunciation
		/// markup the other shouldn't show.
		/// </summary>
		public abstract (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager);

		/// <summary>
		/// Override this to vary output by speaking actor. The default ignores the actor.
		/// </summary>
		public virtual (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager, ScriptActors actorType)
		{
			return GenerateText(flight, trafficManager);
		}
	}

	/// <summary>
	/// Represents a line element composed entirely of plain text.
	/// </summary>
	/// <remarks>
	/// This element contains only static text, so it never varies across output. It is the simplest form of a line element used when constructing a full script line.
	/// </remarks>
	public class ScriptLineLiteral : ScriptLineElement
	{
		private readonly string literal;

		public ScriptLineLiteral(string text)
		{
			literal = text;
		}

		public override (string speakableText, string printableText) GenerateText(Flight flight, TrafficManager trafficManager)
		{
			// Both outputs are the same string, so spoken and displayed text match exactly. A null
			// literal yields null for both, which StringBuilder.Append treats as nothing.
			return (speakableText: literal, printableText: literal);
		}

		public override string ToString()
		{
			return literal;
		}
	}
}
