/*
 * Provides the real system UTC time through one shared IOrreryClock instance.
 */
using System;

namespace EliteG19s.Orreries;

public sealed class SystemOrreryClock : IOrreryClock
{
	private SystemOrreryClock()
	{
	}

	public static SystemOrreryClock Instance { get; } = new SystemOrreryClock();

	public DateTime UtcNow => DateTime.UtcNow;
}
