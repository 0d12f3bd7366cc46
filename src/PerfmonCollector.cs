/*
 * Reads a properties file of counter paths, resolves them to Windows performance counters and
 * prints each counter's value as an XML-style metric line on standard output at a fixed interval.
 * Main creates the single instance, which reads the file and sets up a watcher on it.
 * assembleMetrics turns the paths into counters, which it stores in a table keyed by a
 * pipe-delimited name, and collectMetrics samples that table in an endless loop. When the watched
 * file changes, the event handler clears bContinue. The loop then finishes its current pass and
 * sleep, drops every counter and path, rebuilds them from the file and resumes sampling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;

namespace PerfmonCollector {
	class PerfmonCollector {
		FileSystemWatcher watcher;
		/// <summary>
		/// Maps a name built by buildCounterName to its PerformanceCounter; the first counter found
		/// for a name is kept.
		/// </summary>
		private Hashtable listCounters = new Hashtable();
		public List<String> listMetrics = new List<String>();
		private static PerfmonCollector _instance;
		private String strFilename;
		/// <summary>
		/// Milliseconds slept between sampling passes; a Freq= line in the properties file
		/// overrides it.
		/// </summary>
		private int iFrequency = 15000;
		private Boolean bContinue = true;

		public PerfmonCollector(String strPropFilename) {
			this.strFilename = strPropFilename;
			readProperties(strPropFilename);

			string strDir = Path.GetDirectoryName(Path.GetFullPath(strPropFilename));
			watcher = new FileSystemWatcher(strDir);
			// Only the properties file itself is watched; no events are raised until
			// collectMetrics sets EnableRaisingEvents.
			watcher.Filter = Path.GetFileName(strPropFilename); 
				
			watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime;
   	 	    watcher.IncludeSubdirectories = false;
		    watcher.Changed += new FileSystemEventHandler(OnChanged);
		    watcher.Created += new FileSystemEventHandler(OnChanged);
		}

		private void OnChanged(Object sender, FileSystemEventArgs e) {
			// Goes through the static _instance that Main sets, not through this.
			_instance.resetMetrics();
		}

		public void resetMetrics() {
			bContinue = false;
		}

		/// <summary>
		/// For "\Processor(*)\% Processor Time", Split gives "", "Processor(*)" and "% Processor
		/// Time". Token 1 names the category and token 2, if present, the counter; with no token 2
		/// every counter matches. A wildcard category such as "Processor(*)" is scrubbed to the
		/// regex "Processor*". It is unanchored, so it matches any category name containing
		/// "Processo".
		/// </summary>
		public void assembleMetrics() {
			PerformanceCounterCategory[] listCats = PerformanceCounterCategory.GetCategories();
			foreach (String strMetric in listMetrics) {
				// strMetric will look something like:
				//    "\Foo Category(*)\Some Counter Name"
				//    "\Foo Category\Some Counter Name"
				String[] arrayTok = strMetric.Split('\\');
				// A line without a backslash, including a blank one, splits into one token and is
				// skipped.
				if ((arrayTok != null) && (arrayTok.Length > 1)) {
					String strCategory = arrayTok[1];
					if (strCategory.Contains("*")) {
						strCategory = scrubWildcards(strCategory);
						foreach (PerformanceCounterCategory cat in listCats) {
							Regex regCat = new Regex(strCategory, RegexOptions.IgnoreCase);
							if (regCat.IsMatch(cat.CategoryName)) {
								if (arrayTok.Length < 3) {
									getPerformanceCounters(cat, "*");
								} else {
									getPerformanceCounters(cat, arrayTok[2]);
								}
							}
						}
					} else if (PerformanceCounterCategory.Exists(strCategory)) {
						PerformanceCounterCategory cat = new PerformanceCounterCategory(strCategory);
						getPerformanceCounters(cat, arrayTok.Length < 3 ? "*" : arrayTok[2]);
					}
				}
			}
		}

		/// <summary>
		/// Category "Processor", instance "_Total" and counter "% Processor Time" give
		/// "Processor|_Total:% Processor Time". Pipes in the counter part become spaces, so the
		/// colon alone separates category from counter.
		/// </summary>
		private static String buildCounterName(PerformanceCounter counter, String strInstance) {
			String name = counter.CategoryName;
			if (strInstance != null) {
				name += "|" + strInstance;
			}
			name = name.Replace(":", "|"); 
			name = name.Replace("\\", "|");
			name = name.Replace("||", "|"); 
			name = name.Replace("(", "|"); 
			name = name.Replace(")", ""); 
			
			String counterName = counter.CounterName;
			counterName = counterName.Replace(":", "|"); 
			counterName = counterName.Replace("\\", "|"); 
			counterName = counterName.Replace("||", "|"); 
			counterName = counterName.Replace("(", "|"); 
			counterName = counterName.Replace(")", ""); 
			counterName = counterName.Replace("|", " ");

			return name + ":" + counterName;
		}

		/// <summary>
		/// Counters of a single-instance category are matched once. A multi-instance category is
		/// matched per instance name, with the instance included in each key. Any other category
		/// type adds nothing.
		/// </summary>
		private void getPerformanceCounters(PerformanceCounterCategory category, String strCounterName) {
			// or without instance
			if (category.CategoryType == PerformanceCounterCategoryType.SingleInstance) {
				PerformanceCounter[] arrayPerf = category.GetCounters();
				foreach (PerformanceCounter counter in arrayPerf) {
					// Scrubbing again each pass changes nothing, because ".*" has no "(*)" and is
					// not a bare "*".
					strCounterName = scrubWildcards(strCounterName);
					Regex regMetric = new Regex(strCounterName, RegexOptions.IgnoreCase);
					if (regMetric.IsMatch(counter.CounterName)) {
						// As with instances below, the first counter found for a key is kept.
						String strKey = buildCounterName(counter, null);
						if (!listCounters.ContainsKey(strKey)) {
							listCounters.Add(strKey, counter);
						}
					}
				}
				return;
			}

			// instance handling
			if (category.CategoryType == PerformanceCounterCategoryType.MultiInstance) {
				// iterate through each instance
				String[] listInstance = category.GetInstanceNames();
				foreach (String strInstance in listInstance) {
					// each counter 
					PerformanceCounter[] arrayCounters = category.GetCounters(strInstance);
					foreach (PerformanceCounter counter in arrayCounters) {
						strCounterName = scrubWildcards(strCounterName);
						Regex regMetric = new Regex(strCounterName, RegexOptions.IgnoreCase);
						if (regMetric.IsMatch(counter.CounterName)) {
							String strKey = buildCounterName(counter, strInstance);
							if (!listCounters.ContainsKey(strKey)) { 
								listCounters.Add(strKey, counter);
							}
						}
					}
				}
			}
			return;
		}

		/// <summary>
		/// Only a bare "*" becomes ".*". "(*)" collapses to "*", which the regex then reads as
		/// repetition of the character before it.
		/// </summary>
		private static String scrubWildcards(String str) {
			if (str.Equals("*")) {
				str = ".*";
			} else {
				str = str.Replace("(*)", "*");
			}
			return str;
		}

		public void collectMetrics() {
			while (true) {
				// Events are off while the file is being reloaded. A change during the reload
				// cannot clear the flag, since the reload sets it back to true anyway.
				watcher.EnableRaisingEvents = true;
				
				while (bContinue) {
					// A copy is walked, so that a failing counter can be removed from the table.
					foreach (DictionaryEntry de in (Hashtable)listCounters.Clone()) {
						PerformanceCounter counter = (PerformanceCounter)de.Value;
						try {
							float fVal = counter.NextValue();
                            // The float is truncated to long. For counters computed from two
                            // samples, the first NextValue returns 0.
                            Console.WriteLine("<metric type=\"LongCounter\" name=\"PerfMon|" + de.Key + "\" value=\"" + (long)fVal + "\" />");    
						} catch (InvalidOperationException) {
							// Dropping the counter keeps a vanished instance from being read again
							// on every pass.
							listCounters.Remove(de.Key);
						}

					}
					Thread.Sleep(iFrequency);
				}

				// Events stay off until the rebuild below is done and the outer loop turns them
				// back on.
				watcher.EnableRaisingEvents = false;
				// Old counters are disposed and dropped before the re-read, because readProperties
				// appends to listMetrics.
				foreach (PerformanceCounter counter in listCounters.Values) {
					counter.Dispose();
				}
				listCounters = new Hashtable();
				listMetrics = new List<String>();
				readProperties(strFilename);
				assembleMetrics();
				bContinue = true;
			}		
		}

		static void Main(string[] args) {
			// Exactly one argument, the properties file path, is required.
			if(args.Length != 1) {
				dumpFormat();
				Environment.Exit(1);  
			} 
			_instance = new PerfmonCollector(args[0]);
			_instance.assembleMetrics();
			_instance.collectMetrics();
		}

		public static void dumpFormat() {
			Console.WriteLine("Format for PerfMon Collector:");
			Console.WriteLine();
			Console.WriteLine("\tPerfmonCollector <properties file>");
		}	

		/// <summary>
		/// Lines starting with ' or # are skipped. "Freq=" sets the interval, and Int32.Parse
		/// throws on a non-number. A "Metric=" prefix is stripped, and every other line is appended
		/// to listMetrics as a path.
		/// </summary>
		public void readProperties(String strFilename) {
			TextReader tr = new StreamReader(strFilename);
			String strLine;
			while ((strLine = tr.ReadLine()) != null) {
				strLine = strLine.Trim();
				if ((!strLine.StartsWith("'")) && (!strLine.StartsWith("#"))) {
					if (strLine.StartsWith("Freq=")) {
						iFrequency = Int32.Parse(strLine.Substring(5));
						continue;
					}
					
					if (strLine.StartsWith("Metric=")) {
						strLine = strLine.Substring(7);
					}
					listMetrics.Add(strLine);
				}
			}
			tr.Close();
		}
	}
}
