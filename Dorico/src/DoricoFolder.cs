/*
 * Finds the newest Dorico settings folder for the current user and exposes its path and version
 * through one shared instance. Reading Path or IsFound starts a lazy scan. GetDoricoDirectories
 * lists the "Dorico *" folders under a base folder that depends on the platform.
 * LocateDoricoFolder ranks those folders by the number GetVersion pulls from each name, then
 * stores the top folder's path and version. While nothing is found, path stays null, so each later
 * read scans again.
 */
using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dorico
{
    public class DoricoFolder : SingletonBase<DoricoFolder>
    {
        private static readonly Regex versionRegex = new Regex(@"\d+(\.\d+)?");
        /// <summary>
        /// Matches the word Dorico, any non-digit text, a space and a version such as "5" or "4.3".
        /// GetVersion then narrows this match with versionRegex.
        /// </summary>
        private static readonly Regex doricoRegex = new Regex(@"Dorico[\D ]* \d+(\.\d+)?");
        public string Version { get; private set; }

        /// <summary>
        /// Null means the folder has not been located yet; the Path getter uses this to decide
        /// whether to scan.
        /// </summary>
        private string path;

        /// <summary>
        /// Is Dorico installed in its recommended path?
        /// </summary>
        public bool IsFound
        {
            get
            {
                // Reading Path here can start a folder scan on first use.
                return !string.IsNullOrWhiteSpace(Path);
            }
        }

        /// <summary>
        /// Path to Dorico installation folder, e.g. "C:\Users\username\AppData\Roaming\Steinberg\Dorico 5\"
        /// </summary>
        public string Path
        {
            get
            {
                if (path is null)
                {
                    LocateDoricoFolder();
                }
                return path;
            }
            set
            {
                this.path = value;
            }
        }

        /// <summary>
        /// Locate Dorico folder in %appdata% path
        /// </summary>
        public void LocateDoricoFolder()
        {
            try
            {
                List<string> doricoDirs = GetDoricoDirectories();
                if (doricoDirs.Count == 0)
                {
                    
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, "DoricoFolder:LocateDoricoFolder [No Dorico folder could be found]");
                }
                else
                {
                    // Get first Dorico folder by sorting dorico folder by version and take first 
                    string doricoPath = doricoDirs.OrderByDescending(s => GetVersion(s)).First();
                    // Invariant culture keeps the separator a dot, so 4.3 is stored as "4.3" and
                    // not "4,3". Version is set only here; assigning Path directly leaves it
                    // unchanged.
                    this.Version = GetVersion(doricoPath).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    this.Path = doricoPath;
                    
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "DoricoFolder:LocateDoricoFolder [Folder for Dorico " + this.Version + " found]");
                }
            }
            catch(Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"DoricoFolder:LocateDoricoFolder [Exception: '{ex}']");
            }
        }

        private List<string> GetDoricoDirectories()
        {
            List<string > dirs = new List<string>();
            try
            {
                string basePath;
                if (Tools.IsMacOS)
                {
                    basePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Preferences");
                }
                else
                {
                    basePath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Steinberg"
                    );
                }

                // The pattern keeps only names that begin with "Dorico ". A missing base folder
                // throws here, and the catch turns that into an empty list.
                dirs = Directory.EnumerateDirectories(basePath, "Dorico *").ToList();
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"DoricoFolder:LocateDoricoFolder [Exception while enumerating directories: '{ex}']");
            }
            return dirs;
        }

        /// <summary>
        /// A path ending in "Dorico 5" gives 5, and one ending in "Dorico 4.3" gives 4.3. With no
        /// match, both Value strings are empty, TryParse fails and the result is 0, so such folders
        /// sort last.
        /// </summary>
        private decimal GetVersion(string doricoPath)
        {
            // Get "Dorico *"
            Match result = doricoRegex.Match(doricoPath);

            // Get * from "Dorico *"
            result = versionRegex.Match(result.Value);

            decimal ret;
            if (decimal.TryParse(result.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ret))
            {
                return ret;
            }
            return decimal.Zero;
        }
    }
}
