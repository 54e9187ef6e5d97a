/*
 * Builds value-type identities for star systems, bodies and whole loaded system models, so that
 * two captures of the same data can be compared. System and body identities compare by the
 * strongest key both sides share: first a positive Id64, then, for bodies, a nonzero BodyId, then
 * a trimmed name compared without case. OrreryModelIdentity.Capture hashes each kept body field by
 * field into a two-lane OrreryModelFingerprint with the private HashAccumulator. It folds bodies
 * and rings in with an order-independent sum. The fingerprint's primary lane also serves as the
 * model's Revision.
 */
using System;
using System.Collections.Generic;
using EddbBody = EDDBInfo.Models.Spansh.Body;
using EddbRing = EDDBInfo.Models.Spansh.Ring;
using StarSystem = EDDBInfo.Models.Spansh.StarSystem;

namespace EliteG19s.Orreries;

public readonly struct OrrerySystemIdentity : IEquatable<OrrerySystemIdentity>
{
	public static OrrerySystemIdentity Empty { get; } = new(0, null);

	public OrrerySystemIdentity(long id64, string name)
	{
		Id64 = id64;
		// Blank or whitespace-only names become null and others are trimmed, so " Sol " and "Sol"
		// compare equal.
		Name = Normalize(name);
	}

	public long Id64 { get; }

	public string Name { get; }

	/// <summary>
	/// Empty has a zero id and a null name, so it is the one value for which this is false.
	/// </summary>
	public bool IsKnown => Id64 > 0 || Name != null;

	public static OrrerySystemIdentity Capture(StarSystem system)
	{
		return system == null
			? Empty
			: new OrrerySystemIdentity(system.Id64, system.Name);
	}

	/// <summary>
	/// If either side has a positive Id64, both must have one and the ids must match. An identity
	/// with an id therefore never equals a name-only identity, even one with the same name. Names
	/// are compared only when neither side has an id, and two nameless ones are then equal.
	/// </summary>
	public bool Equals(OrrerySystemIdentity other)
	{
		if (Id64 > 0 || other.Id64 > 0)
		{
			return Id64 > 0 && other.Id64 > 0 && Id64 == other.Id64;
		}

		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}

	public static bool operator ==(OrrerySystemIdentity left, OrrerySystemIdentity right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(OrrerySystemIdentity left, OrrerySystemIdentity right)
	{
		return !left.Equals(right);
	}

	public override bool Equals(object obj)
	{
		return obj is OrrerySystemIdentity identity && Equals(identity);
	}

	/// <summary>
	/// Hashes by the same key that Equals chooses, so equal values always take the same branch; the
	/// leading 1 or 0 keeps id hashes apart from name hashes.
	/// </summary>
	public override int GetHashCode()
	{
		return Id64 > 0
			? HashCode.Combine(1, Id64)
			: HashCode.Combine(0, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));
	}

	private static string Normalize(string value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}
}

public readonly struct OrreryBodyIdentity : IEquatable<OrreryBodyIdentity>
{
	public static OrreryBodyIdentity Empty { get; } = new(0, 0, null);

	public OrreryBodyIdentity(long id64, int bodyId, string name)
	{
		Id64 = id64;
		BodyId = bodyId;
		Name = Normalize(name);
	}

	public long Id64 { get; }

	public int BodyId { get; }

	public string Name { get; }

	public bool IsKnown => Id64 > 0 || BodyId != 0 || Name != null;

	public static OrreryBodyIdentity Capture(EddbBody body)
	{
		return body == null
			? Empty
			: new OrreryBodyIdentity(body.Id64, body.BodyId, body.Name);
	}

	/// <summary>
	/// Uses the same tiered rule as systems, with BodyId as a middle tier: a positive Id64 on
	/// either side decides alone, then a nonzero BodyId (negatives included), then the name.
	/// Example: (0, 3, "A") and (0, 3, "B") are equal because BodyId 3 decides before names are
	/// checked.
	/// </summary>
	public bool Equals(OrreryBodyIdentity other)
	{
		if (Id64 > 0 || other.Id64 > 0)
		{
			return Id64 > 0 && other.Id64 > 0 && Id64 == other.Id64;
		}

		if (BodyId != 0 || other.BodyId != 0)
		{
			return BodyId != 0 && other.BodyId != 0 && BodyId == other.BodyId;
		}

		return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
	}

	public static bool operator ==(OrreryBodyIdentity left, OrreryBodyIdentity right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(OrreryBodyIdentity left, OrreryBodyIdentity right)
	{
		return !left.Equals(right);
	}

	public override bool Equals(object obj)
	{
		return obj is OrreryBodyIdentity identity && Equals(identity);
	}

	public override int GetHashCode()
	{
		// Tags 1, 2 and 0 follow the three tiers of Equals, so equal bodies hash alike.
		if (Id64 > 0)
		{
			return HashCode.Combine(1, Id64);
		}

		return BodyId != 0
			? HashCode.Combine(2, BodyId)
			: HashCode.Combine(0, StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty));
	}

	private static string Normalize(string value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}
}

/// <summary>
/// Two 64-bit hash lanes that act as one 128-bit value, ordered by Primary first and then
/// Secondary.
/// </summary>
public readonly struct OrreryModelFingerprint : IEquatable<OrreryModelFingerprint>, IComparable<OrreryModelFingerprint>
{
	public static OrreryModelFingerprint Empty { get; } = new(0UL, 0UL);

	public OrreryModelFingerprint(ulong primary, ulong secondary)
	{
		Primary = primary;
		Secondary = secondary;
	}

	public ulong Primary { get; }

	public ulong Secondary { get; }

	public int CompareTo(OrreryModelFingerprint other)
	{
		int comparison = Primary.CompareTo(other.Primary);
		return comparison != 0 ? comparison : Secondary.CompareTo(other.Secondary);
	}

	public bool Equals(OrreryModelFingerprint other)
	{
		return Primary == other.Primary && Secondary == other.Secondary;
	}

	public static bool operator ==(OrreryModelFingerprint left, OrreryModelFingerprint right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(OrreryModelFingerprint left, OrreryModelFingerprint right)
	{
		return !left.Equals(right);
	}

	public override bool Equals(object obj)
	{
		return obj is OrreryModelFingerprint fingerprint && Equals(fingerprint);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(Primary, Secondary);
	}

	/// <summary>
	/// Formats both halves as 16 lowercase hex digits joined by a colon. For example, Primary 255
	/// and Secondary 1 give "00000000000000ff:0000000000000001".
	/// </summary>
	public override string ToString()
	{
		return Primary.ToString("x16", System.Globalization.CultureInfo.InvariantCulture)
			+ ":"
			+ Secondary.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
	}
}

public readonly struct OrreryModelIdentity : IEquatable<OrreryModelIdentity>
{
	/// <summary>
	/// Starting states for the whole-model lanes; the per-body and per-ring hashes start from their
	/// own seeds.
	/// </summary>
	private const ulong ModelPrimarySeed = 14695981039346656037UL;
	private const ulong ModelSecondarySeed = 11400713719811571110UL;

	public static OrreryModelIdentity Empty { get; } = new(OrrerySystemIdentity.Empty, 0, 0L, OrreryModelFingerprint.Empty);

	public OrreryModelIdentity(
		OrrerySystemIdentity systemIdentity,
		int bodyCount,
		long revision,
		OrreryModelFingerprint fingerprint)
	{
		SystemIdentity = systemIdentity;
		// Negative counts clamp to 0.
		BodyCount = Math.Max(0, bodyCount);
		Revision = revision;
		Fingerprint = fingerprint;
	}

	public OrrerySystemIdentity SystemIdentity { get; }

	public int BodyCount { get; }

	public long Revision { get; }

	public OrreryModelFingerprint Fingerprint { get; }

	public static OrreryModelIdentity Capture(StarSystem system)
	{
		// Returns Empty when the system or its body list is null or empty, and also when no body
		// survives the filter below.
		if (system?.Bodies == null || system.Bodies.Count == 0)
		{
			return Empty;
		}

		var hash = new HashAccumulator(ModelPrimarySeed, ModelSecondarySeed);
		OrrerySystemIdentity systemIdentity = OrrerySystemIdentity.Capture(system);
		// The system key goes in first: the Id64 when it is positive, otherwise the name without
		// case.
		AddSystemIdentity(ref hash, systemIdentity);
		int sourceBodyCount = 0;
		for (int i = 0; i < system.Bodies.Count; i++)
		{
			EddbBody body = system.Bodies[i];
			// Null bodies and bodies that OrrerySourceBodyMetadata.IsSynthetic flags are skipped
			// and not counted.
			if (body == null || OrrerySourceBodyMetadata.IsSynthetic(body))
			{
				continue;
			}

			sourceBodyCount++;
			// Each body's own fingerprint is summed into the lanes, so reordering the body list
			// gives the same result.
			hash.AddUnorderedFingerprint(CaptureBodyFingerprint(body));
		}

		if (sourceBodyCount == 0)
		{
			return Empty;
		}

		// The count is mixed in after the sum, so it is also run through the multiply steps.
		hash.AddInt32(sourceBodyCount);

		OrreryModelFingerprint fingerprint = hash.Complete();
		return new OrreryModelIdentity(
			systemIdentity,
			sourceBodyCount,
			unchecked((long)fingerprint.Primary),
			fingerprint);
	}

	/// <summary>
	/// All four parts must match. Revision comes from the fingerprint, so it adds nothing for
	/// captured values but still matters for hand-built ones.
	/// </summary>
	public bool Equals(OrreryModelIdentity other)
	{
		return SystemIdentity == other.SystemIdentity
			&& BodyCount == other.BodyCount
			&& Revision == other.Revision
			&& Fingerprint == other.Fingerprint;
	}

	public static bool operator ==(OrreryModelIdentity left, OrreryModelIdentity right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(OrreryModelIdentity left, OrreryModelIdentity right)
	{
		return !left.Equals(right);
	}

	public override bool Equals(object obj)
	{
		return obj is OrreryModelIdentity identity && Equals(identity);
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(SystemIdentity, BodyCount, Revision, Fingerprint);
	}

	/// <summary>
	/// Per-body hash over ids, names, type strings, update time, the nullable orbital elements,
	/// MainStar, parents, rings and belts. A change to any of these gives a different fingerprint.
	/// </summary>
	private static OrreryModelFingerprint CaptureBodyFingerprint(EddbBody body)
	{
		var hash = new HashAccumulator(0x100000001b3UL, 0xd6e8feb86659fd93UL);
		hash.AddByte(1);
		hash.AddInt64(body.Id64);
		hash.AddInt32(body.BodyId);
		hash.AddString(body.Name);
		hash.AddString(body.Type);
		hash.AddString(body.SubType);
		hash.AddInt64(NormalizeUtcTicks(body.UpdateTime));
		hash.AddNullableDouble(body.DistanceToArrival);
		hash.AddNullableDouble(body.Radius);
		hash.AddNullableDouble(body.SemiMajorAxis);
		hash.AddNullableDouble(body.OrbitalPeriod);
		hash.AddNullableDouble(body.OrbitalEccentricity);
		hash.AddNullableDouble(body.OrbitalInclination);
		hash.AddNullableDouble(body.ArgOfPeriapsis);
		hash.AddNullableDouble(body.AxialTilt);
		hash.AddNullableBoolean(body.MainStar);
		// Parents are hashed in list order, while rings and belts each go in as a count plus an
		// order-independent sum, so swapping two rings leaves the fingerprint unchanged.
		AddParents(ref hash, body.Parents);
		AddRings(ref hash, body.Rings);
		AddRings(ref hash, body.Belts);
		return hash.Complete();
	}

	private static void AddSystemIdentity(ref HashAccumulator hash, OrrerySystemIdentity identity)
	{
		// A flag byte comes before the key, so an id-based system never hashes like a name-based
		// one.
		hash.AddByte(identity.Id64 > 0 ? (byte)1 : (byte)0);
		if (identity.Id64 > 0)
		{
			hash.AddInt64(identity.Id64);
			return;
		}

		hash.AddString(identity.Name, ignoreCase: true);
	}

	private static void AddParents(ref HashAccumulator hash, List<EDDBInfo.Models.Edsm.Parent> parents)
	{
		// A null list hashes like an empty one. Each entry adds a presence byte, so a null parent
		// differs from an absent one.
		int count = parents?.Count ?? 0;
		hash.AddInt32(count);
		for (int i = 0; i < count; i++)
		{
			EDDBInfo.Models.Edsm.Parent parent = parents[i];
			hash.AddByte(parent == null ? (byte)0 : (byte)1);
			if (parent != null)
			{
				hash.AddInt32(parent.BodyId);
				hash.AddInt32((int)parent.Type);
			}
		}
	}

	private static void AddRings(ref HashAccumulator hash, List<EddbRing> rings)
	{
		// A null list hashes like an empty one. Null entries still contribute a fingerprint, one
		// with flag 0.
		int count = rings?.Count ?? 0;
		hash.AddInt32(count);
		for (int i = 0; i < count; i++)
		{
			hash.AddUnorderedFingerprint(CaptureRingFingerprint(rings[i]));
		}
	}

	private static OrreryModelFingerprint CaptureRingFingerprint(EddbRing ring)
	{
		var hash = new HashAccumulator(0x6c62272e07bb0142UL, 0xa0761d6478bd642fUL);
		hash.AddByte(ring == null ? (byte)0 : (byte)1);
		if (ring != null)
		{
			hash.AddInt64(ring.Id64);
			hash.AddString(ring.Name);
			hash.AddString(ring.Type);
			hash.AddDouble(ring.InnerRadius);
			hash.AddDouble(ring.OuterRadius);
			hash.AddDouble(ring.Mass);
		}

		return hash.Complete();
	}

	private static long NormalizeUtcTicks(DateTime value)
	{
		// The default DateTime maps to 0. ToUniversalTime treats the Unspecified kind as local
		// time, so the same wall-clock value can hash differently depending on its Kind.
		return value == default ? 0L : value.ToUniversalTime().Ticks;
	}

	private static string Normalize(string value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	/// <summary>
	/// A two-lane running hash. The lanes share every input but use different multipliers, so
	/// together they give 128 bits.
	/// </summary>
	private struct HashAccumulator
	{
		private const ulong PrimaryPrime = 0x100000001b3UL;
		private const ulong SecondaryPrime = 0xc2b2ae3d27d4eb4fUL;
		private ulong primary;
		private ulong secondary;

		public HashAccumulator(ulong primarySeed, ulong secondarySeed)
		{
			primary = primarySeed;
			secondary = secondarySeed;
		}

		/// <summary>
		/// Each byte is XORed into both lanes, and each lane is then multiplied by its own
		/// constant.
		/// </summary>
		public void AddByte(byte value)
		{
			primary ^= value;
			primary *= PrimaryPrime;
			secondary ^= value;
			secondary *= SecondaryPrime;
		}

		public void AddUInt64(ulong value)
		{
			// Bytes are fed lowest first.
			AddByte(unchecked((byte)value));
			AddByte(unchecked((byte)(value >> 8)));
			AddByte(unchecked((byte)(value >> 16)));
			AddByte(unchecked((byte)(value >> 24)));
			AddByte(unchecked((byte)(value >> 32)));
			AddByte(unchecked((byte)(value >> 40)));
			AddByte(unchecked((byte)(value >> 48)));
			AddByte(unchecked((byte)(value >> 56)));
		}

		/// <summary>
		/// Both halves of the fingerprint are mixed into each lane, and the result is added rather
		/// than XORed. A run of these calls is therefore order-independent, and two identical
		/// bodies add twice instead of cancelling. An AddByte between calls breaks that
		/// independence, because a multiply follows it.
		/// </summary>
		public void AddUnorderedFingerprint(OrreryModelFingerprint fingerprint)
		{
			ulong firstContribution = FinalizeHash(
				fingerprint.Primary ^ RotateLeft(fingerprint.Secondary, 23) ^ 0x9e3779b97f4a7c15UL);
			ulong secondContribution = FinalizeHash(
				fingerprint.Secondary ^ RotateLeft(fingerprint.Primary, 41) ^ 0xd6e8feb86659fd93UL);
			primary += firstContribution;
			secondary += secondContribution;
		}

		public void AddInt32(int value)
		{
			// Negative ints widen through uint, so AddInt32(-1) hashes exactly like
			// AddInt64(4294967295).
			AddUInt64(unchecked((uint)value));
		}

		public void AddInt64(long value)
		{
			AddUInt64(unchecked((ulong)value));
		}

		public void AddDouble(double value)
		{
			AddUInt64(NormalizeDoubleBits(value));
		}

		public void AddNullableDouble(double? value)
		{
			// The presence byte comes first, so null hashes differently from 0.0.
			AddByte(value.HasValue ? (byte)1 : (byte)0);
			if (value.HasValue)
			{
				AddDouble(value.Value);
			}
		}

		public void AddNullableBoolean(bool? value)
		{
			AddByte(value.HasValue ? (byte)1 : (byte)0);
			if (value.HasValue)
			{
				AddByte(value.Value ? (byte)1 : (byte)0);
			}
		}

		/// <summary>
		/// Trims by index instead of allocating a new string. Null, empty or whitespace-only input
		/// adds only a 0 byte. Otherwise it adds 1, the trimmed length, and each char widened to 8
		/// bytes. Example: "  Sol " adds 1, 3, then 'S', 'o', 'l'.
		/// </summary>
		public void AddString(string value, bool ignoreCase = false)
		{
			int start = 0;
			int end = value?.Length ?? 0;
			while (start < end && char.IsWhiteSpace(value[start]))
			{
				start++;
			}

			while (end > start && char.IsWhiteSpace(value[end - 1]))
			{
				end--;
			}

			AddByte(start == end ? (byte)0 : (byte)1);
			if (start == end)
			{
				return;
			}

			AddInt32(end - start);
			for (int i = start; i < end; i++)
			{
				char character = value[i];
				if (ignoreCase)
				{
					// Upper-casing with the invariant culture lets the system name hash match the
					// case-insensitive comparison in OrrerySystemIdentity.
					character = char.ToUpperInvariant(character);
				}

				AddUInt64(character);
			}
		}

		/// <summary>
		/// Finalizes copies of both lanes without changing the state, so calling it twice gives the
		/// same value.
		/// </summary>
		public OrreryModelFingerprint Complete()
		{
			return new OrreryModelFingerprint(
				FinalizeHash(primary),
				FinalizeHash(secondary));
		}

		private static ulong NormalizeDoubleBits(double value)
		{
			// 0.0 and -0.0 both compare equal to 0d and map to 0. Every NaN payload maps to one
			// bit pattern, so either kind of pair hashes alike.
			if (value == 0d)
			{
				return 0UL;
			}

			if (double.IsNaN(value))
			{
				return 0x7ff8000000000000UL;
			}

			return unchecked((ulong)BitConverter.DoubleToInt64Bits(value));
		}

		/// <summary>
		/// Alternating shifts and multiplies spread each input bit across the whole output.
		/// </summary>
		private static ulong FinalizeHash(ulong value)
		{
			value ^= value >> 33;
			value *= 0xff51afd7ed558ccdUL;
			value ^= value >> 33;
			value *= 0xc4ceb9fe1a85ec53UL;
			value ^= value >> 33;
			return value;
		}

		/// <summary>
		/// The calls above use offsets 23 and 41.
		/// </summary>
		private static ulong RotateLeft(ulong value, int offset)
		{
			return (value << offset) | (value >> (64 - offset));
		}
	}
}
