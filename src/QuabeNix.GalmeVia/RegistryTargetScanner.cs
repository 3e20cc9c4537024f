/*
 * Scans one registry hive for values whose paths match a scanner's include patterns and none of
 * its exclude patterns. Matches are saved into path, entry and scanner-link tables. Scan loads the
 * scanner's settings row, sets ExcludePatterns, RowLimit and _db, and then calls StartScan.
 * StartScan tests the hive's top-level keys, and the recursive Scan descends only into keys that
 * some pattern still matches, moving each pattern's position forward one level. AddEntry upserts
 * each matched value and returns false once the scanner's link count reaches RowLimit, which stops
 * the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using Microsoft.Win32;

namespace QuabeNix.GalmeVia
{
	[TargetScanner("Registry", "Registry")]
	internal sealed class RegistryTargetScanner : TargetScanner
	{
		// -- Fields
		private SqliteConnection _db;
		/// <summary>
		/// Built in Scan from the scanner row and tested against every key and every value path at
		/// all depths.
		/// </summary>
		private List<FileScannerRegexHelper> ExcludePatterns;

		// -- Properties
		private Int32 RowLimit { get; set; }

		// -- Methods
		private Boolean AddEntry(RegistryKey key, String name)
		{
			// The key's full name is split at the first backslash. For example,
			// HKEY_LOCAL_MACHINE\SOFTWARE\X gives hive HKEY_LOCAL_MACHINE and path SOFTWARE\X. A
			// name without a backslash stores nothing but still returns the limit check.
			WriteLog("!!AddEntry '{0}' - '{1}'".FormatWith(key.Name, name));
			var m = Regex.Match(key.ToString(), @"(.+?)\\(.+)");
			if (m.Success)
			{
				var hive = m.Groups[1].Value;
				var pathName = m.Groups[2].Value;
				// The path row is reused when present and inserted otherwise.
				var registryPathId = _db.QueryId<RegistryScannerId>("select RegistryPathId from RegistryPaths where Hive = @0 and PathName = @1", hive, pathName) ??
								 _db.InsertId<RegistryScannerId>("RegistryPaths", "Hive, PathName", hive, pathName);
				// Binary values become hex text with space separators, and multi-string values
				// become URL-encoded items joined with &.
				var value = ToObject(key.GetValue(name));
				if (value is Byte[]) value = BitConverter.ToString((Byte[])value).Replace("-", " ");
				// A null value is recorded with kind None.
				var entryType = (value == null) ? RegistryValueKind.None : key.GetValueKind(name);
				// The unnamed default value, and the placeholder name Scan uses for keys without
				// values, are stored as "(default)".
				if (name.IsEmpty()) name = "(default)";
				var now = DateTime.UtcNow;
				// An entry with the same path and name is updated in place rather than duplicated,
				// and its Scanned time is refreshed.
				var registryEntryId = _db.QueryId<RegistryScannerId>("select RegistryEntryId from RegistryEntries where RegistryPathId = @0 and Name = @1", registryPathId, name);
				if (registryEntryId == null)
				{
					registryEntryId = _db.InsertId<RegistryScannerId>("RegistryEntries",
						"RegistryPathId, Name, EntryType, Value, Scanned", registryPathId, name, (Int32)entryType, value, now);
				}
				else
				{
					_db.Execute("update RegistryEntries set EntryType = @1, Value = @2, Scanned = @3 where RegistryEntryId = @0", registryEntryId, (Int32)entryType, value, now);
				}
				// Each entry is linked to a scanner at most once.
				if (!_db.QueryBoolean("select 1 from RegistryScannerEntries where ScannerId = @0 and RegistryEntryId = @1", ScannerId, registryEntryId))
				{
					_db.Insert("RegistryScannerEntries", "ScannerId, RegistryEntryId", ScannerId, registryEntryId);
				}
			}
			// The count is taken after the link is added, so with RowLimit 100 the hundredth
			// linked entry makes this return false. A RowLimit of 0 stops the walk after the first
			// entry.
			return _db.QueryInt("select count(*) from RegistryScannerEntries where ScannerId = @0", ScannerId) < RowLimit;
		}

		// -- Methods
		[CanBeNull]
		private static RegistryKey OpenNativeHive(RegistryScannerHive hive)
		{
			// Only three hives are mapped, each opened in the 64-bit view; any other hive yields
			// null, and StartScan then does nothing.
			RegistryHive? nativeHive;
			switch (hive)
			{
				case RegistryScannerHive.HKEY_LOCAL_MACHINE:
					nativeHive = RegistryHive.LocalMachine;
					break;
				case RegistryScannerHive.HKEY_CLASSES_ROOT:
					nativeHive = RegistryHive.ClassesRoot;
					break;
				case RegistryScannerHive.HKEY_USERS:
					nativeHive = RegistryHive.Users;
					break;
				default:
					nativeHive = null;
					break;
			}
			if (nativeHive != null)
			{
				return RegistryKey.OpenBaseKey(nativeHive.Value, RegistryView.Registry64);
			}
			return null;
		}

		private static IEnumerable<string> GetValueNames(RegistryKey key)
		{
			try
			{
				return key.GetValueNames();
			}
			catch (Exception e)
			{
				// The key name is attached to the exception before it is rethrown, so a failure
				// can be traced to the key that caused it.
				e.Data["Key"] = key.Name;
				throw;
			}
		}

		private static IEnumerable<string> GetSubKeyNames(RegistryKey key)
		{
			try
			{
				return key.GetSubKeyNames();
			}catch (Exception e)
			{
				e.Data["Key"] = key.Name;
				throw;
			}
		}

		public override void Scan()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				// Schema runs on its own connection before the settings query, so the result
				// tables exist before any entry is written.
				Schema();
				var result = db.QueryOne("select * from RegistryScanners where ScannerId = @0", ScannerId);

				if (result != null)
				{
					// The stored hive text is parsed with HKEY_LOCAL_MACHINE passed as the
					// default.
					var hive = result["Hive"].AsString().AsEnum(RegistryScannerHive.HKEY_LOCAL_MACHINE);
					// Each line of IncludePattern or ExcludePattern is a separate pattern.
					var includePatterns = result["IncludePattern"].AsString().SplitLines().AsList();
					var excludePatterns = result["ExcludePattern"].AsString().SplitLines().AsList();
					RowLimit = result["RowLimit"].Reflect().AsInt();
					ExcludePatterns = excludePatterns.Select(item => new FileScannerRegexHelper(item)).ToList();

					WriteLog("Include Pattern Regex : ");
					includePatterns.Select(RegexExtensions.FileSystemPattern).ForEach(item => WriteLog("\t{0}".FormatWith(item)));

					WriteLog("Exclude Pattern Regex : ");
					excludePatterns.Select(RegexExtensions.FileSystemPattern).ForEach(item => WriteLog("\t{0}".FormatWith(item)));

					// AddEntry writes through _db, so it must be set before StartScan runs.
					_db = db;
					using (var hiveKey = OpenNativeHive(hive))
					{
						StartScan(hiveKey, includePatterns);
					}
				}
			}
		}

		private bool Scan(RegistryKey hive, List<FileScannerRegexHelper> matches, string currentPath)
		{
			try
			{
				if (hive != null)
				{
					// deeperPatterns move every pattern one position past its LastIndex so they
					// can be tested against value paths at this level. dirMatchesDepth is true
					// when any pattern, rebuilt from its full text, matches the current key path.
					// In that case every value of this key is taken.
					var deeperPatterns = matches.Select(item => new FileScannerRegexHelper(item.Original, item.LastIndex + 1)).ToList();
					var dirMatchesDepth = matches.Any(item => new FileScannerRegexHelper(item.Original).MatchesDir(currentPath));

					string[] values = GetValueNames(hive).AsArray();
					// A key with no values gets one empty name so that the key itself can still
					// produce an entry.
					if (values.IsEmpty())
					{
						values = new string[] { string.Empty };
					}

					foreach (var value in values)
					{
						string tempValue = currentPath + value;

						if (ExcludePatterns.Any(item => item.MatchesFile(tempValue)))
						{
							WriteLog("!!Exclude value : '{0}'".FormatWith(tempValue));
							continue;
						}

						var result = deeperPatterns.Where(item => item.MatchesFile(tempValue));

						if (dirMatchesDepth || result.Any())
						{
							WriteLog("!!Value Matched : '{0}'".FormatWith(tempValue));
							// A false result from AddEntry returns false through every recursion
							// level and ends the scan.
							if (!AddEntry(hive, value))
							{
								return false;
							}
						}

					}

					// Patterns for child keys are repositioned: a LastIndex of -1 moves the
					// position to the end of the pattern text, and any other value moves it one
					// past LastIndex.
					var matchPatterns = matches.Select(item => new FileScannerRegexHelper(item.Original, (item.LastIndex == -1 ?
						item.Original.Length
						: item.LastIndex + 1))).AsList();

					foreach (var key in GetSubKeyNames(hive))
					{

						string keyName = currentPath + key;
						// Key paths always end in a backslash so they are matched as directories.
						// For example, SOFTWARE\ plus Classes gives SOFTWARE\Classes\.
						keyName = keyName.EndsWith("\\", StringComparison.InvariantCultureIgnoreCase) ? keyName : keyName + "\\";

						if (ExcludePatterns.Any(item => item.MatchesDir(keyName)))
						{
							WriteLog("!!Exclude key : '{0}'".FormatWith(keyName));
							continue;
						}

						// A child key is opened only when a pattern matches its path, and only the
						// matching patterns are passed down.
						var recursionMatches = matchPatterns.Where(item => item.MatchesDir(keyName)).AsList();

						if (recursionMatches.Any())
						{
							using (var subHive = hive.OpenSubKey(key))
							{
								if (!Scan(subHive, recursionMatches, keyName))
								{
									return false;
								}
							}
						}
					}
				}


			}
			catch (SecurityException e)
			{
				// A denied key is logged at debug level and its remaining values and subkeys are
				// skipped. The method still returns true, so sibling keys continue to be scanned.
				Log.Current.Debug(e);
			}
			return true;
		}

		private static void Schema()
		{
			using (var db = DatabaseManager.Current.Connect())
			{
				//Path list
				if (!db.Schema.TableExists("RegistryPaths"))
				{
					// All three tables are created together only when RegistryPaths is missing.
					// The unique index keeps a single row per hive and path.
					db.Schema.CreateTable("RegistryPaths", "RegistryPathId", "Hive", "PathName");
					db.Schema.CreateUniqueIndex("RegistryPaths", "Hive", "PathName");

					db.Schema.CreateTable("RegistryEntries", "RegistryEntryId", "RegistryPathId", "Name", "EntryType", "Value", "Scanned");
					db.Schema.CreateTable("RegistryScannerEntries", null, "ScannerId", "RegistryEntryId");
				}
			}
		}

		private void StartScan(RegistryKey hive, List<string> includePatterns)
		{
			WriteLog("Beginning scan...");
			if (hive != null)
			{
				// Patterns start at position 0 and are tested against top-level key names relative
				// to the hive, such as SOFTWARE\.
				var matchPatterns = includePatterns.Select(item => new FileScannerRegexHelper(item, 0)).ToList();
					string[] subKeyNames = hive.GetSubKeyNames();

					foreach (string key in subKeyNames)
					{
						string tempKey = key.EndsWith("\\", StringComparison.InvariantCultureIgnoreCase) ? key : key + "\\";

						if (ExcludePatterns.Any(item => item.MatchesDir(tempKey)))
						{
							WriteLog("!!Exclude key : '{0}'".FormatWith(tempKey));
							continue;
						}

						var result = matchPatterns.Where(item => item.MatchesDir(tempKey)).ToList();

							if (result.Any())
							{
								WriteLog("!!Key Matched : '{0}'".FormatWith(tempKey));
								using (var subHive = hive.OpenSubKey(key))
								{
									// A false result from Scan means the row limit was reached, so
									// the remaining top-level keys are skipped.
									if (!Scan(subHive, result, tempKey))
									{
										return;
									}
								}
							}
						}
				}
		}
		private object ToObject(object value)
		{
			var binaryValue = value as byte[];
			if (binaryValue != null)
			{
				return binaryValue.Base16Encode(' ');
			}

			var multiStringValue = value as string[];
			if (multiStringValue != null)
			{
				// Each string is URL-encoded before joining, so an & inside an item is encoded and
				// is not mistaken for the separator.
				return multiStringValue.Select(item => item.UrlEncode()).JoinWith("&");
			}

			return value;
		}
	}
}
