using System.Collections.Generic;
using System;

namespace LensControlService.Utilities.Retry
{
	/// <summary>Plans exponential backoff delays within an optional rolling window.</summary>
	public sealed class ExponentialRetryWindowPlanner
	{
		public sealed record AttemptPlan(int AttemptNumber, TimeSpan DelayBeforeAttempt, double CumulativeDelaySeconds);

		private readonly double baseDelaySeconds;
		private readonly double exponent;
		private readonly double capSeconds;
		private readonly TimeSpan? window;

		/// <summary>Creates a retry window planner.</summary>
		/// <param name="baseDelaySeconds">Initial retry delay in seconds.</param>
		/// <param name="exponent">Factor applied to each successive retry delay.</param>
		/// <param name="capSeconds">Maximum delay in seconds for any retry attempt.</param>
		/// <param name="window">Optional total elapsed delay window. Null or non-positive means the plan is unbounded.</param>
		public ExponentialRetryWindowPlanner(double baseDelaySeconds, double exponent, double capSeconds, TimeSpan? window)
		{
			if (baseDelaySeconds <= 0)
				throw new ArgumentOutOfRangeException(nameof(baseDelaySeconds));
			if (exponent <= 0)
				throw new ArgumentOutOfRangeException(nameof(exponent));
			if (capSeconds <= 0)
				throw new ArgumentOutOfRangeException(nameof(capSeconds));

			this.baseDelaySeconds = baseDelaySeconds;
			this.exponent = exponent;
			this.capSeconds = capSeconds;
			// A zero or negative window is stored as null, so the plan is unbounded.
			this.window = window is { TotalSeconds: > 0 } ? window : null;
		}

		/// <summary>Enumerates all retry attempts that fit within the configured window.</summary>
		public IEnumerable<AttemptPlan> GetPlan()
		{
			double cumulative = 0;
			int attempt = 0;
			double uncappedDelay = baseDelaySeconds;

			// Without a window this never ends, so callers must bound the enumeration.
			while (true)
			{
				attempt++;
				double delay = uncappedDelay > capSeconds ? capSeconds : uncappedDelay;

				// Stops before the first attempt that would push the total past the window;
				// landing exactly on it still counts. E.g. base 1, exponent 2, cap 10, window 10s:
				// delays 1, 2, 4 (total 7), and the next 8 would reach 15, so three attempts.
				if (window is not null && cumulative + delay > window.Value.TotalSeconds)
					yield break;

				cumulative += delay;
				yield return new AttemptPlan(attempt, TimeSpan.FromSeconds(delay), cumulative);

				// Once the delay reaches the cap it stays there. The division test stops the
				// product from overflowing to infinity.
				if (uncappedDelay >= capSeconds)
				{
					uncappedDelay = capSeconds;
				}
				else if (uncappedDelay <= double.MaxValue / exponent)
				{
					uncappedDelay = uncappedDelay * exponent;
				}
				else
				{
					uncappedDelay = capSeconds;
				}
			}
		}

		/// <summary>Counts retry attempts within the configured window.</summary>
		public int ComputeRetryCountWithinWindow()
		{
			// An unbounded plan reports int.MaxValue instead of enumerating forever.
			if (window is null)
				return int.MaxValue;
			int count = 0;
			foreach (var _ in GetPlan())
				count++;
			return count;
		}
	}
}
