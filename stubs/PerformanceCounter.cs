// Stand-in for Windows performance counters, built in place of the System.Diagnostics.PerformanceCounter
// package on systems without them. It offers two categories, read from Linux's /proc at each call:
// "Processor" (multi-instance: "_Total", "0", "1", ...; "% Processor Time", "% User Time") and
// "Memory" (single-instance: "Available Bytes", "Committed Bytes").
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Diagnostics {
	public enum PerformanceCounterCategoryType {
		SingleInstance,
		MultiInstance
	}

	public class PerformanceCounterCategory {
		private static readonly String[] arrayNames = { "Processor", "Memory" };

		public PerformanceCounterCategory(String strName) {
			// Names are case-insensitive, as on Windows.
			CategoryName = arrayNames.FirstOrDefault(n => n.Equals(strName, StringComparison.OrdinalIgnoreCase)) ?? strName;
		}

		public String CategoryName { get; }

		public PerformanceCounterCategoryType CategoryType {
			get { return CategoryName == "Processor" ? PerformanceCounterCategoryType.MultiInstance : PerformanceCounterCategoryType.SingleInstance; }
		}

		public static PerformanceCounterCategory[] GetCategories() {
			return arrayNames.Select(n => new PerformanceCounterCategory(n)).ToArray();
		}

		public static bool Exists(String strName) {
			return arrayNames.Contains(strName, StringComparer.OrdinalIgnoreCase);
		}

		public PerformanceCounter[] GetCounters() {
			return GetCounters(null);
		}

		public PerformanceCounter[] GetCounters(String strInstance) {
			String[] arrayCounters = CategoryType == PerformanceCounterCategoryType.MultiInstance
				? new[] { "% Processor Time", "% User Time" }
				: new[] { "Available Bytes", "Committed Bytes" };
			return arrayCounters.Select(c => new PerformanceCounter(CategoryName, c, strInstance)).ToArray();
		}

		public String[] GetInstanceNames() {
			return CategoryType == PerformanceCounterCategoryType.MultiInstance ? PerformanceCounter.readCpuTimes().Keys.ToArray() : new String[0];
		}
	}

	public class PerformanceCounter : IDisposable {
		private readonly String strInstance;
		// Busy, user and total time of the instance at the previous NextValue.
		private long[] arrayLast;

		internal PerformanceCounter(String strCategory, String strCounter, String strInstance) {
			CategoryName = strCategory;
			CounterName = strCounter;
			this.strInstance = strInstance;
		}

		public String CategoryName { get; }

		public String CounterName { get; }

		// Nothing is held open between calls.
		public void Dispose() {
		}

		// Each "cpu" line of /proc/stat, as busy, user and total time: "cpu" is "_Total", "cpuN" is "N".
		internal static Dictionary<String, long[]> readCpuTimes() {
			Dictionary<String, long[]> cpus = new Dictionary<String, long[]>();
			foreach (String strLine in File.ReadLines("/proc/stat")) {
				String[] arrayTok = strLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (arrayTok.Length > 8 && arrayTok[0].StartsWith("cpu")) {
					// user nice system idle iowait irq softirq steal
					long[] t = arrayTok.Skip(1).Take(8).Select(long.Parse).ToArray();
					long lTotal = t.Sum();
					String strName = arrayTok[0] == "cpu" ? "_Total" : arrayTok[0].Substring(3);
					cpus[strName] = new[] { lTotal - t[3] - t[4], t[0] + t[1], lTotal };
				}
			}
			return cpus;
		}

		public float NextValue() {
			if (CategoryName == "Memory") {
				String strKey = CounterName == "Available Bytes" ? "MemAvailable:" : "Committed_AS:";
				String strLine = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(strKey));
				return long.Parse(strLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024f;
			}
			long[] arrayNow;
			if (!readCpuTimes().TryGetValue(strInstance, out arrayNow)) {
				throw new InvalidOperationException("Instance '" + strInstance + "' is no longer in /proc/stat.");
			}
			// A rate over the time since the previous call; the first call has nothing to compare with.
			long[] arrayPrev = arrayLast;
			arrayLast = arrayNow;
			if (arrayPrev == null || arrayNow[2] == arrayPrev[2]) {
				return 0;
			}
			int i = CounterName == "% Processor Time" ? 0 : 1;
			return 100f * (arrayNow[i] - arrayPrev[i]) / (arrayNow[2] - arrayPrev[2]);
		}
	}
}
