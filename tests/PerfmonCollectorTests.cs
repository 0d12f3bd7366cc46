using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace PerfmonCollector.Tests {
	/// <summary>
	/// Starts the built program as a user does, reads what it prints and kills it at the end.
	/// </summary>
	public class PerfmonCollectorTests {
		private static readonly TimeSpan tsWait = TimeSpan.FromSeconds(30);

		private static Process start(String strDir, params String[] args) {
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = strDir, RedirectStandardOutput = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PerfmonCollector.dll"));
			foreach (String arg in args) {
				psi.ArgumentList.Add(arg);
			}
			return Process.Start(psi);
		}

		// Each test reads until a deadline, so that a program that never prints the wanted line fails it.
		private static String readLine(Process proc, DateTime dtUntil) {
			Task<String> line = proc.StandardOutput.ReadLineAsync();
			Assert.True(line.Wait(TimeSpan.FromTicks(Math.Max(0, (dtUntil - DateTime.Now).Ticks))), "no line before " + dtUntil);
			Assert.NotNull(line.Result);
			return line.Result;
		}

		private static String newFolder() {
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		[Fact]
		public void usage() {
			using Process proc = start(AppContext.BaseDirectory);
			Task<String> output = proc.StandardOutput.ReadToEndAsync();
			Assert.True(proc.WaitForExit(tsWait));
			Assert.Equal(1, proc.ExitCode);
			Assert.Contains("\tPerfmonCollector <properties file>" + Environment.NewLine, output.Result);
		}

		[Fact]
		public void collect() {
			String strDir = newFolder();
			File.WriteAllText(Path.Combine(strDir, "perf.properties"), "'\\Processor(*)\\% User Time\n#\\Memory\\Committed Bytes\n\n"
				+ "Freq=200\nMetric=\\Processor(*)\\% Processor Time\n\\Memory\\Available Bytes\n\\No Such Category\\X\n");
			using Process proc = start(strDir, "perf.properties");
			DateTime dtUntil = DateTime.Now + tsWait;
			try {
				// Read one whole pass: until a counter comes for the second time.
				List<String> lines = new List<String>();
				String strLine;
				while (!lines.Contains(strLine = readLine(proc, dtUntil))) {
					lines.Add(strLine);
				}
				String format = "^<metric type=\"LongCounter\" name=\"PerfMon\\|{0}\" value=\"\\d+\" />$";
				Assert.Contains(lines, l => Regex.IsMatch(l, String.Format(format, "Processor\\|_Total:% Processor Time")));
				Assert.Contains(lines, l => Regex.IsMatch(l, String.Format(format, "Memory:Available Bytes")));
				Assert.DoesNotContain(lines, l => l.Contains("User Time") || l.Contains("Committed Bytes") || l.Contains("No Such"));
			} finally {
				proc.Kill(true);
				Directory.Delete(strDir, true);
			}
		}

		[Fact]
		public void reload() {
			String strDir = newFolder();
			String strFile = Path.Combine(strDir, "perf.properties");
			// "\Memory" has no counter part, and it matches the same counters as "\Memory\*".
			File.WriteAllText(strFile, "Freq=200\n\\Memory\\*\n\\Memory\n");
			using Process proc = start(strDir, strFile);
			DateTime dtUntil = DateTime.Now + tsWait;
			try {
				while (!readLine(proc, dtUntil).Contains("PerfMon|Memory:")) {
				}
				File.WriteAllText(strFile, "Freq=200\n\\Processor(*)\\% User Time\n");
				String strLine;
				while (!(strLine = readLine(proc, dtUntil)).Contains("PerfMon|Processor|")) {
				}
				// After the first Processor line, read until _Total's User Time has come twice.
				int iTotal = 0;
				while (iTotal < 2) {
					Assert.DoesNotContain("PerfMon|Memory:", strLine);
					if (strLine.Contains("PerfMon|Processor|_Total:% User Time")) {
						iTotal++;
					}
					strLine = readLine(proc, dtUntil);
				}
			} finally {
				proc.Kill(true);
				Directory.Delete(strDir, true);
			}
		}
	}
}
