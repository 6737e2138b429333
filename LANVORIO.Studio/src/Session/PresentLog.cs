/*
 * Collects Stopwatch timestamps from Mark and turns them into an interval report. The report gives
 * the count, the span, percentiles, counts past fixed thresholds and the total time past 25 ms.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LANVORIO.Studio.Session;

// Present-interval telemetry, recorded once per Present, and a report over the
// marks since the last report.
internal static class PresentLog
{
	static readonly List<long> Marks = new(8192);

	public static void Mark()
	{
		var now = Stopwatch.GetTimestamp();
		// The list holds at most 1,048,576 marks; later marks are dropped until a resetting report
		// clears it.
		lock (Marks)
			if (Marks.Count < 1 << 20)
				Marks.Add(now);
	}

	public static object Report(bool reset)
	{
		long[] marks;
		lock (Marks)
		{
			marks = Marks.ToArray();
			if (reset) Marks.Clear();
		}
		// With one mark or none there is no interval, so only the mark count is reported.
		if (marks.Length < 2) return new { present = marks.Length };
		var intervals = new double[marks.Length - 1];
		for (var i = 1; i < marks.Length; i++)
			intervals[i - 1] = Stopwatch.GetElapsedTime(marks[i - 1], marks[i]).TotalMilliseconds;
		var sorted = (double[])intervals.Clone();
		// Takes the value at index p times the count, clamped to the last index. With 10
		// intervals, p 0.95 gives index 9, and p 1.0 also gives index 9, which is the maximum.
		double At(double p) => System.Math.Round(sorted[System.Math.Min(sorted.Length - 1, (int)(p * sorted.Length))], 1);
		int Over(double ms) { var n = 0; foreach (var v in intervals) if (v > ms) n++; return n; }
		System.Array.Sort(sorted);
		var overBudget = 0.0; // total ms past a 25 ms floor: the stuttering actually felt
		foreach (var v in intervals)
			if (v > 25) overBudget += v - 25;
		var span = Stopwatch.GetElapsedTime(marks[0], marks[^1]).TotalSeconds;
		return new
		{
			presents = intervals.Length,
			seconds = System.Math.Round(span, 1),
			p50Ms = At(0.5),
			p95Ms = At(0.95),
			p99Ms = At(0.99),
			maxMs = At(1.0),
			over = new { ms25 = Over(25), ms50 = Over(50), ms100 = Over(100), ms250 = Over(250) },
			overBudgetMs = System.Math.Round(overBudget)
		};
	}
}
