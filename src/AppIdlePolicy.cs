/*
 * Decides when unlocked folders should be relocked by comparing the time since the last recorded
 * activity against a fixed ten-minute limit. The clock is read on every query, so idle time grows
 * without any timer, and NotifyActivity moves the baseline forward.
 */
using System;
using System.Diagnostics;

namespace FolderLocker
{
	internal sealed class AppIdlePolicy
	{
		internal static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

		private readonly Func<TimeSpan> now;
		private TimeSpan lastActivity;

		public AppIdlePolicy() : this(CreateClock()) { }

		// The clock must be monotonic (TimeSpan since some fixed point). Production
		// passes a Stopwatch elapsed reader; tests may inject a deterministic clock.
		internal AppIdlePolicy(Func<TimeSpan> clock)
		{
			now = clock;
			lastActivity = now();
		}

		private static Func<TimeSpan> CreateClock()
		{
			var watch = Stopwatch.StartNew();
			return () => watch.Elapsed;
		}

		public TimeSpan Elapsed { get { return now(); } }

		public TimeSpan IdleTime { get { return now() - lastActivity; } }

		public void NotifyActivity() { lastActivity = now(); }

		// Relock only while idle, never while an operation is running, and only when
		// a folder is actually unlocked for editing.
		public bool ShouldRelock(bool busy, bool hasOpenFolders)
		{
			// Example: activity noted at minute 3 and the clock at minute 13 gives exactly ten
			// minutes idle, so relocking is due if nothing is busy and a folder is open.
			return !busy && hasOpenFolders && IdleTime >= Timeout;
		}

		// Exit must also manage a removal currently running in the background.
		public static bool RequiresRelockOnClose(bool busy, bool hasOpenFolders)
		{
			return busy || hasOpenFolders;
		}
	}
}
