/*
 * Finds Firefox profiles by reading profiles.ini, then cleans or measures each profile's history,
 * cookies, favicons, cache and DOM storage as the MitalixProcessingOptions flags direct.
 * GetProfileFolders maps each profile name to a pair of paths, one under the roaming folder and
 * one under the local folder. ProcessFireFox feeds each pair into ProcessProfile, which expands
 * variables, resolves home-share paths, then runs the history, cookie and file steps in that
 * order. AnalyseFirefox visits the same locations but only records sizes in
 * DataCounters.overallDataCounters as overall totals. ProcessProfile records sizes as removals and
 * deletes folders only when deleteFiles is true.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LorlaTro;
using MitalixLogging;

namespace CynoTec {
	#region FirefoxHandler
	/// <summary>
	/// Holds no state but the home-path resolver, so one instance can process any number of
	/// profiles one after another.
	/// </summary>
	public class FirefoxHandler {

		#region Members
		/// <summary>
		/// Base folder whose profiles.ini lists the profiles; relative profile paths are joined to
		/// it.
		/// </summary>
		public const string FIREFOX_PRIMARY_FOLDER = @"%appdata%\Mozilla\Firefox";
		/// <summary>
		/// Local counterpart of the primary folder; relative profile paths are also joined to it to
		/// reach the cache folders.
		/// </summary>
		public const string FIREFOX_SECONDARY_FOLDER = @"%localappdata%\Mozilla\Firefox";
		public const string FIREFOX_SOURCE_FOLDER = @"%appdata%";
		/// <summary>
		/// Shared by GetProfileFolders and ProcessProfile, so the ini file path and every profile
		/// path go through the same home-share resolution.
		/// </summary>
		protected MitalixHomePath _homePathresolver = new MitalixHomePath();
		#endregion //Members

		#region ProcessFireFox
		/// <summary>
		/// Default entry point: reads profiles from the standard roaming and local Firefox folders
		/// and processes them all with file deletion on.
		/// </summary>
		public bool ProcessFireFox(MitalixProcessingOptions processingOptions) {
			return ProcessFireFox(GetProfileFolders(FIREFOX_PRIMARY_FOLDER, FIREFOX_SECONDARY_FOLDER), processingOptions);
		}//ProcessFireFox

		/// <summary>
		/// Returns true once at least one profile entry was handed to ProcessProfile, and false for
		/// an empty map. It does not report whether anything was found or removed inside a profile.
		/// </summary>
		public bool ProcessFireFox(Dictionary<string, string[]> profileFolders, MitalixProcessingOptions processingOptions) {
			bool processed = false;

			if (profileFolders.Count > 0) {
				foreach (string key in profileFolders.Keys) {
					// Index 0 is the primary-folder path and index 1 the secondary-folder path.
					// Each is passed as both the folder and the file location, and deleteFiles is
					// true, so cache and DOM folders are really removed.
					ProcessProfile(profileFolders[key][0], profileFolders[key][1], profileFolders[key][0], profileFolders[key][1], processingOptions, true);
					processed = true;
				}//foreach
			}//if

			return processed;
		}//ProcessFireFox

		/// <summary>
		/// Builds a map from profile Name to {primary path, secondary path}. If profiles.ini is not
		/// found, it returns an empty map, and ProcessFireFox then returns false.
		/// </summary>
		public Dictionary<string, string[]> GetProfileFolders(string profileFolder, string secondaryFolder) {
			Dictionary<string, string[]> profileFolders = new Dictionary<string, string[]>();

			// Only the ini file path is expanded and resolved here. The profile paths stored below
			// keep their environment variables, which ProcessProfile expands later.
			MitalixINIHandler profileProcessor = new MitalixINIHandler(_homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(profileFolder + @"\profiles.ini")));

			if (profileProcessor.iniFileFound == true) {
				//process the appdata folder for a profiles.ini file
				//can check multiple profiles using this profiles.ini as the profile_path links the data hierarchy
				foreach (string section in profileProcessor.GetSections()) {
					// Every section except GENERAL is treated as a profile. The comparison is
					// exact and case-sensitive, so only a section named exactly GENERAL is
					// skipped.
					if (section != "GENERAL") {
						// Sections without IsRelative default to false, which means Path is used
						// as an absolute path.
						bool isRelative = profileProcessor.GetEntry(section, "IsRelative", false);
						string name = profileProcessor.GetEntry(section, "Name", "Unknown");  //not important
						// With no Path entry, "." is used, which resolves to the base folder
						// itself when the profile is relative.
						string profilePath = profileProcessor.GetEntry(section, "Path", ".");  //.\\8hijk2244.auditmode

						MitalixLogger.Log(LoggingLevel.Auditing, $"Processing profile folder {name}");

						string profileLocation = profilePath;
						string profileFolderLocationPathAppData = profilePath;

						if (isRelative == true) {
							// Joins the base folder and the relative path and turns forward
							// slashes into backslashes. For example, Path "Profiles/abc.default"
							// under "%appdata%\Mozilla\Firefox" gives
							// "%appdata%\Mozilla\Firefox\Profiles\abc.default".
							profileLocation = $@"{profileFolder}\{profilePath}".Replace("/", @"\");
							// The same relative path joined to the secondary folder, e.g.
							// "%localappdata%\Mozilla\Firefox\Profiles\abc.default", which is
							// where the cache2 and offlinecache folders are looked for.
							profileFolderLocationPathAppData = $@"{secondaryFolder}\{profilePath}".Replace("/", @"\");
						}//if

						// Keyed by Name, so two sections with the same Name make Dictionary.Add
						// throw ArgumentException. Sections with no Name all share the key
						// "Unknown".
						profileFolders.Add(name, new string[] { profileLocation, profileFolderLocationPathAppData });

						MitalixLogger.Log(LoggingLevel.Auditing, $"Processing profile folder {name} ... Completed");
					}//if
				}//foreach
			}//if

			return profileFolders;
		}//GetProfileFolders

		/// <summary>
		/// Walks an already loaded profiles.ini and processes each profile straight away instead of
		/// building a map. deleteFiles keeps its default of false, so only counters are updated for
		/// cache and DOM folders, while the history and cookie cleaners still run.
		/// </summary>
		protected void ProcessFireFoxINI(MitalixINIHandler iniEntries, MitalixProcessingOptions processingOptions) {

			foreach (string section in iniEntries.GetSections()) {
				if (section != "GENERAL") {
					bool isRelative = iniEntries.GetEntry(section, "IsRelative", false);
					string name = iniEntries.GetEntry(section, "Name", "Unknown");  //not important
					string profilePath = iniEntries.GetEntry(section, "Path", ".");  //.\\8hijk2244.auditmode

					MitalixLogger.Log(LoggingLevel.Auditing, $"Processing profile {name}");

					string profileLocation = profilePath;
					string profileLocationPathAppData = profilePath;

					if (isRelative == true) {
						// Relative paths are joined to fixed %userprofile% roaming and local
						// Firefox folders rather than to the class constants, and slashes are
						// turned into backslashes as in GetProfileFolders.
						profileLocation = $@"%userprofile%\AppData\Roaming\Mozilla\Firefox\{profilePath}".Replace("/", @"\");
						profileLocationPathAppData = $@"%userprofile%\AppData\Local\Mozilla\Firefox\{profilePath}".Replace("/", @"\");
					}//if

					ProcessProfile(profileLocation, profileLocationPathAppData, profileLocation, profileLocationPathAppData, processingOptions);

					MitalixLogger.Log(LoggingLevel.Auditing, $"Processing profile {name} ... Completed");

				}//if
			}//foreach
		}//ProcessFireFoxINI

		/// <summary>
		/// Static, so it can run without a handler instance. In audit-only mode the favicons are
		/// not cleared, but CompressDB is still called and receives the audit flag.
		/// </summary>
		public static void FirefoxResetSupporting(string mainLocation, bool dataCompress, bool auditOnly) {
			//favicons
			using (FirefoxFavIconsCleaner favIconsCleaner = new FirefoxFavIconsCleaner(mainLocation)) {
				// A missing or locked favicons DB is skipped quietly and nothing is logged.
				if (favIconsCleaner.IsDBAccessible() == true) {
					MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox FavIcons DB");
					if (auditOnly == false) {
						favIconsCleaner.ClearFavIcons();
					}//if

					if (dataCompress == true) {
						favIconsCleaner.CompressDB(auditOnly);
					}//if
				}//if
			}//using


		}//FirefoxResetSupporting

		/// <summary>
		/// Read-only counterpart of ProcessProfile: nothing is cleared or deleted. Sizes are added
		/// with DataEntryUpdateType.OverallTotal, and DB sizes go to the compression stats with 0
		/// as the third argument. Paths are only expanded here, not passed through the home-share
		/// resolver.
		/// </summary>
		public void AnalyseFirefox(string mainProfileLocation, string secondaryProfileLocation, string mainProfileLocationFile, string secondaryProfileLocationFile, MitalixProcessingOptions processingOptions) {

			mainProfileLocation = Environment.ExpandEnvironmentVariables(mainProfileLocation);
			secondaryProfileLocation = Environment.ExpandEnvironmentVariables(secondaryProfileLocation);
			mainProfileLocationFile = Environment.ExpandEnvironmentVariables(mainProfileLocationFile);
			secondaryProfileLocationFile = Environment.ExpandEnvironmentVariables(secondaryProfileLocationFile);

			MitalixLogger.Log(LoggingLevel.Verbose, $"Main folder: {mainProfileLocation}");
			MitalixLogger.Log(LoggingLevel.Verbose, $"Secondary folder: {secondaryProfileLocation}");

			using (FileManager fileManager = new FileManager()) {

				// Drops the time of day, so all date comparisons in the cleaners start from
				// midnight of the given day.
				DateTime todayDate = new DateTime(processingOptions.todayDate.Year, processingOptions.todayDate.Month, processingOptions.todayDate.Day);

				if (processingOptions.firefoxHistory == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Analysing firefox history");

					//firefox history cleaner
					using (FirefoxHistoryCleaner firefoxHistoryCleaner = new FirefoxHistoryCleaner(mainProfileLocation)) {
						if (firefoxHistoryCleaner.IsDBAccessible() == true) {
							MitalixLogger.Log(LoggingLevel.Normal, "Analysing Firefox history DB");
							// Only the history count is passed, and the cleaner works out what
							// would qualify.
							firefoxHistoryCleaner.AnalyseDetails(todayDate, processingOptions.firefoxHistoryCount);

						}//if
					}//using

					// The DB file size is counted whenever the file exists, even if the cleaner
					// above could not open it.
					string histDBLocation = $@"{mainProfileLocation}\places.sqlite";
					histDBLocation = System.Environment.ExpandEnvironmentVariables(histDBLocation);
					MitalixLogger.Log(LoggingLevel.Verbose, $"history DB {histDBLocation}");
					if (File.Exists(histDBLocation) == true) {
						long histDBSize = FileManager.GetFileSize(histDBLocation);
						DataCounters.overallDataCounters.UpdateCompressionStats(DbType.details, histDBSize, 0);
					}//if

					string favIconDBLocation = $@"{mainProfileLocation}\favicons.sqlite";
					favIconDBLocation = System.Environment.ExpandEnvironmentVariables(favIconDBLocation);
					MitalixLogger.Log(LoggingLevel.Verbose, $"favicons DB {favIconDBLocation}");
					if (File.Exists(favIconDBLocation) == true) {
						long favIconDBSize = FileManager.GetFileSize(favIconDBLocation);
						DataCounters.overallDataCounters.UpdateCompressionStats(DbType.details, favIconDBSize, 0);
					}//if
				}//if

				if (processingOptions.firefoxCookies == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Firefox cookies");

					//firefox cookie cleaner
					using (FirefoxCookieCleaner firefoxCookieCleaner = new FirefoxCookieCleaner(mainProfileLocation)) {
						if (firefoxCookieCleaner.IsDBAccessible() == true) {
							MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox cookies DB");
							// Passes the same cookie filters that ClearCookies uses, so the
							// analysis reflects what a real run would consider.
							firefoxCookieCleaner.AnalyseDetails(todayDate, processingOptions.firefoxCookiesCount, processingOptions.firefoxCookiesExpired, processingOptions.firefoxCookiesThirdParty,
								processingOptions.firefoxCookiesThirdPartyType, processingOptions.firefoxCookieThirdPartyNames);
						}//if
					}//using

					string cookDBLocation = $@"{mainProfileLocation}\cookies.sqlite";
					cookDBLocation = System.Environment.ExpandEnvironmentVariables(cookDBLocation);
					MitalixLogger.Log(LoggingLevel.Verbose, $"cookie DB {cookDBLocation}");
					if (File.Exists(cookDBLocation) == true) {
						long cookDBSize = FileManager.GetFileSize(cookDBLocation);
						DataCounters.overallDataCounters.UpdateCompressionStats(DbType.details, cookDBSize, 0);
					}//if

				}//if

				if (processingOptions.firefoxRemoveTempData == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Firefox temp data");

					//if this run process temp stores too - explicit control to allow auto do history/cookie and just select programs on environment
					string tempFolder = $@"{secondaryProfileLocationFile}\cache2";
					MitalixLogger.Log(LoggingLevel.Verbose, $"Temp cache folder {tempFolder}");
					if (Directory.Exists(tempFolder) == true) {
						long tempDirSize = fileManager.GetDirectorySize(tempFolder);
						// The cache2 and offlinecache sizes add up under the same firefoxTemp
						// entry.
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxTemp, DataEntryUpdateType.OverallTotal, tempDirSize);
					}//if

					tempFolder = $@"{secondaryProfileLocationFile}\offlinecache";
					MitalixLogger.Log(LoggingLevel.Verbose, $"Temp offline folder {tempFolder}");
					if (Directory.Exists(tempFolder) == true) {
						long tempDirSize = fileManager.GetDirectorySize(tempFolder);
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxTemp, DataEntryUpdateType.OverallTotal, tempDirSize);
					}//if

				}//if

				if (processingOptions.firefoxRemoveDOMData == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Firefox DOM data");

					//if this run process DOM stores too - explicit control to allow auto do history/cookie and just select programs on environment

					string domFolder = string.Format(@"{0}\storage\default", mainProfileLocationFile);
					MitalixLogger.Log(LoggingLevel.Verbose, $"DOM folder {domFolder}");
					if (Directory.Exists(domFolder) == true) {
						long domDirSize = fileManager.GetDirectorySize(domFolder);
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxDOM, DataEntryUpdateType.OverallTotal, domDirSize);
					}//if

					string domDBLocation = $@"{mainProfileLocation}\webappsstore.sqlite";
					domDBLocation = System.Environment.ExpandEnvironmentVariables(domDBLocation);
					MitalixLogger.Log(LoggingLevel.Verbose, $"webstore DB {domDBLocation}");
					if (File.Exists(domDBLocation) == true) {
						long domDBSize = FileManager.GetFileSize(domDBLocation);
						DataCounters.overallDataCounters.UpdateCompressionStats(DbType.details, domDBSize, 0);
					}//if
				}//if
			}//using

		}//AnalyseFirefox

		/// <summary>
		/// process Firefox data
		/// </summary>
		public void ProcessProfile(string mainProfileLocation, string secondaryProfileLocation, string mainProfileLocationFile, string secondaryProfileLocationFile, MitalixProcessingOptions processingOptions, bool deleteFiles = false) {
			// Each of the four paths is expanded first, then resolved for the home share, so paths
			// holding %appdata% or %userprofile% from the profile map work here.
			mainProfileLocation = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(mainProfileLocation));
			secondaryProfileLocation = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(secondaryProfileLocation));
			mainProfileLocationFile = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(mainProfileLocationFile));
			secondaryProfileLocationFile = _homePathresolver.ResolveHomeShare(Environment.ExpandEnvironmentVariables(secondaryProfileLocationFile));

			MitalixLogger.Log(LoggingLevel.Verbose, $"Main folder: {mainProfileLocation}");
			MitalixLogger.Log(LoggingLevel.Verbose, $"Secondary folder: {secondaryProfileLocation}");

			// Time of day removed, as in AnalyseFirefox.
			DateTime todayDate = new DateTime(processingOptions.todayDate.Year, processingOptions.todayDate.Month, processingOptions.todayDate.Day);

			if (processingOptions.firefoxHistory == true) {
				// -1 tells ClearHistory that no cookie retention limit applies. It stays -1 unless
				// both cookie cleaning and third-party cookie handling are on and the cookie DB
				// opens.
				int cookieRetentionDays = -1;

				if (processingOptions.firefoxCookies == true && processingOptions.firefoxCookiesThirdParty == true) {
					//have to determine the cookie collection retention length and then set it in Firefox to delete history up to that point so data reconciles
					MitalixLogger.Log(LoggingLevel.Auditing, "Getting Firefox Cookie retention length to ensure history retains that minimum");
					using (FirefoxCookieCleaner firefoxCookieCleaner = new FirefoxCookieCleaner(mainProfileLocation)) {
						if (firefoxCookieCleaner.IsDBAccessible() == true) {
							// Reading the cookie retention period before the history is cleared
							// keeps the history long enough to match the cookies that will be
							// kept.
							cookieRetentionDays = firefoxCookieCleaner.GetCookieRetentionPeriod(processingOptions.firefoxCookiesCount, processingOptions.firefoxCookieCountActiveDays, todayDate);
						}//if
					}//using
				}//if

				MitalixLogger.Log(LoggingLevel.Auditing, "Processing firefox history");

				//firefox history cleaner
				using (FirefoxHistoryCleaner firefoxHistoryCleaner = new FirefoxHistoryCleaner(mainProfileLocation)) {
					if (firefoxHistoryCleaner.IsDBAccessible() == true) {
						MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox history DB");

						// The keep list and black list are passed only when their flags are set,
						// otherwise null. A history count of -1 always sends false for the
						// active-days flag.
						firefoxHistoryCleaner.ClearHistory(processingOptions.firefoxHistoryCount, cookieRetentionDays, (processingOptions.firefoxHistoryCount > -1 ? processingOptions.firefoxHistoryCountActiveDays : false), todayDate,
							(processingOptions.keySiteRetentionHistory == true ? processingOptions.keySiteRetentionList : null), (processingOptions.blackListHistory == true ? processingOptions.blackListSiteList : null),
							processingOptions.firefoxDataCollectionRequired, false, processingOptions.firefoxDataCollectionPath, processingOptions.firefoxDataCollectionAnon, processingOptions.firefoxAzureDataCollection,
							processingOptions.logonTime, processingOptions.sessionGuid);

						if (processingOptions.compressData == true) {
							firefoxHistoryCleaner.CompressDB(processingOptions.IsAuditOnlyMode);
						}//if
					}//if
				}//using

				// Favicons are handled right after history, using the same compress and audit-only
				// settings.
				FirefoxResetSupporting(mainProfileLocation, processingOptions.compressData, processingOptions.IsAuditOnlyMode);

			} else {
				//still can have Black or Keep list going on so must open the history DB to check that
				if (processingOptions.blackListHistory == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Processing Firefox history black list");

					//firefox history cleaner
					using (FirefoxHistoryCleaner firefoxHistoryCleaner = new FirefoxHistoryCleaner(mainProfileLocation)) {
						if (firefoxHistoryCleaner.IsDBAccessible() == true) {
							MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox history DB");

							// Runs when history cleaning is off but a black list is on. The count
							// of 999999 and retention of -1 leave count-based removal out of play,
							// and a null keep list means only black-listed sites are acted on.
							firefoxHistoryCleaner.ClearHistory(999999, -1, false, todayDate, null, (processingOptions.blackListHistory == true ? processingOptions.blackListSiteList : null),
								processingOptions.firefoxDataCollectionRequired, false, processingOptions.firefoxDataCollectionPath, processingOptions.firefoxDataCollectionAnon, processingOptions.firefoxAzureDataCollection,
								processingOptions.logonTime, processingOptions.sessionGuid);

							if (processingOptions.compressData == true) {
								firefoxHistoryCleaner.CompressDB(processingOptions.IsAuditOnlyMode);
							}//if
						}//if
					}//using

					// Favicons are reset in the black-list-only path too.
					FirefoxResetSupporting(mainProfileLocation, processingOptions.compressData, processingOptions.IsAuditOnlyMode);

				}//if
			}//if

			if (processingOptions.firefoxCookies == true) {
				MitalixLogger.Log(LoggingLevel.Auditing, "Processing Firefox cookies");

				//firefox cookie cleaner
				using (FirefoxCookieCleaner firefoxCookieCleaner = new FirefoxCookieCleaner(mainProfileLocation)) {
					if (firefoxCookieCleaner.IsDBAccessible() == true) {
						MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox cookies DB");

						// Cookie cleaning runs after history, so any retention period read earlier
						// came from the cookie DB before it was changed.
						firefoxCookieCleaner.ClearCookies(processingOptions.firefoxCookiesCount, processingOptions.firefoxCookieCountActiveDays, processingOptions.firefoxCookiesExpired, processingOptions.firefoxCookiesThirdParty,
							processingOptions.firefoxCookiesThirdPartyType, todayDate,
							(processingOptions.keySiteRetentionCookies == true ? processingOptions.keySiteRetentionList : null), (processingOptions.blackListCookies == true ? processingOptions.blackListSiteList : null),
							processingOptions.firefoxCookieThirdPartyNames, processingOptions.firefoxDataCollectionRequired, false, processingOptions.firefoxDataCollectionPath, processingOptions.firefoxDataCollectionAnon,
							processingOptions.firefoxAzureDataCollection, processingOptions.logonTime, processingOptions.sessionGuid);

						if (processingOptions.compressData == true) {
							firefoxCookieCleaner.CompressDB(processingOptions.IsAuditOnlyMode);
						}//if
					}//if
				}//using
			} else {
				//still can have Black or Keep list going on so must open the cookies DB to check that
				if (processingOptions.blackListCookies == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Processing Firefox cookies black list");

					//firefox cookie cleaner
					using (FirefoxCookieCleaner firefoxCookieCleaner = new FirefoxCookieCleaner(mainProfileLocation)) {
						if (firefoxCookieCleaner.IsDBAccessible() == true) {
							MitalixLogger.Log(LoggingLevel.Normal, "Processing Firefox cookies DB");

							// Black-list-only cookie pass: a count of 99999, no active-days or
							// expired filtering, and a null keep list, while the third-party
							// settings are still passed through.
							firefoxCookieCleaner.ClearCookies(99999, false, false, processingOptions.firefoxCookiesThirdParty,
								processingOptions.firefoxCookiesThirdPartyType, todayDate,
								null, (processingOptions.blackListCookies == true ? processingOptions.blackListSiteList : null),
								processingOptions.firefoxCookieThirdPartyNames, processingOptions.firefoxDataCollectionRequired, false, processingOptions.firefoxDataCollectionPath, processingOptions.firefoxDataCollectionAnon,
								processingOptions.firefoxAzureDataCollection, processingOptions.logonTime, processingOptions.sessionGuid);

							if (processingOptions.compressData == true) {
								firefoxCookieCleaner.CompressDB(processingOptions.IsAuditOnlyMode);
							}//if
						}//if
					}//using

				}//if
			}//if

			// One FileManager serves every folder and file removal in this method and is disposed
			// at the end.
			using (FileManager fileManager = new FileManager()) {

				if (processingOptions.firefoxRemoveTempData == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Processing Firefox temp data");

					//if this run process temp stores too - explicit control to allow auto do history/cookie and just select programs on environment
					string tempFolder = $@"{secondaryProfileLocationFile}\cache2";
					MitalixLogger.Log(LoggingLevel.Verbose, $"Temp cache folder {tempFolder}");
					if (Directory.Exists(tempFolder) == true) {
						long tempDirSize = fileManager.GetDirectorySize(tempFolder);
						// The size is recorded as a removal even when deleteFiles is false, so a
						// non-deleting run still reports what would be freed.
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxTemp, DataEntryUpdateType.ActionRemove, tempDirSize);

						if (deleteFiles == true) {
							// Removes the cache folder only when deleteFiles is true. Callers
							// through ProcessFireFox set it to true, while ProcessFireFoxINI
							// leaves it false.
							fileManager.RemoveFolder(tempFolder, true, true);
						}//if
					}//if

					tempFolder = $@"{secondaryProfileLocationFile}\offlinecache";
					MitalixLogger.Log(LoggingLevel.Verbose, $"Temp offline folder {tempFolder}");
					if (Directory.Exists(tempFolder) == true) {
						long tempDirSize = fileManager.GetDirectorySize(tempFolder);
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxTemp, DataEntryUpdateType.ActionRemove, tempDirSize);
						if (deleteFiles == true) {
							fileManager.RemoveFolder(tempFolder, true, true);
						}//if
					}//if
				}//if

				if (processingOptions.firefoxRemoveDOMData == true) {
					MitalixLogger.Log(LoggingLevel.Auditing, "Processing Firefox DOM data");

					//if this run process DOM stores too - explicit control to allow auto do history/cookie and just select programs on environment

					string domFolder = string.Format(@"{0}\storage\default folder", mainProfileLocationFile);
					MitalixLogger.Log(LoggingLevel.Verbose, $"DOM folder {domFolder}");
					if (Directory.Exists(domFolder) == true) {
						long domDirSize = fileManager.GetDirectorySize(domFolder);
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxDOM, DataEntryUpdateType.ActionRemove, domDirSize);
						if (deleteFiles == true) {
							fileManager.RemoveFolder(domFolder, true, true);
						}//if
					}//if

					// The plain storage\default folder; its size is added to firefoxDOM separately
					// from the one above.
					domFolder = string.Format(@"{0}\storage\default", mainProfileLocationFile);
					MitalixLogger.Log(LoggingLevel.Verbose, $"DOM folder {domFolder}");
					if (Directory.Exists(domFolder) == true) {
						long domDirSize = fileManager.GetDirectorySize(domFolder);
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxDOM, DataEntryUpdateType.ActionRemove, domDirSize);
						if (deleteFiles == true) {
							fileManager.RemoveFolder(domFolder, true, true);
						}//if
					}//if

					string domDBLocation = $@"{mainProfileLocation}\webappsstore.sqlite";
					domDBLocation = System.Environment.ExpandEnvironmentVariables(domDBLocation);
					MitalixLogger.Log(LoggingLevel.Verbose, $"cookie DB {domDBLocation}");
					if (File.Exists(domDBLocation) == true) {
						long domDBSize = FileManager.GetFileSize(domDBLocation);
						// The webappsstore.sqlite size is added to the same firefoxDOM removal
						// total as the storage folders.
						DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.firefoxDOM, DataEntryUpdateType.ActionRemove, domDBSize);

						//reset the browser 
						if (deleteFiles == true) {
							// domFolder still holds the storage\default path set above, so this
							// removal runs again alongside deleting the DB file.
							fileManager.RemoveFolder(domFolder, true, true);
							fileManager.RemoveFile(domDBLocation, true);
						}//if
					}//if
				}//if
			}//using
		} //ProcessProfile

		#endregion //ProcessFireFox

	}//FirefoxHandler
	#endregion //FirefoxHandler

}//CynoTec
