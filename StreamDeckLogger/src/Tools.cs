/*
 * Resolves folder locations per platform and rewrites stored paths so they point at the matching
 * local folders. ReplaceKnownPaths tries fixed rules in order: a leading tilde on Windows, a named
 * folder below Documents, a Documents segment, then the plugin folder name. Otherwise it hands the
 * path to ExpandFolderVariables, which expands environment variables and four %name% tokens
 * through ReplaceString. FixSeparators, and the same steps inside ExpandFolderVariables, collapse
 * doubled separators while keeping a leading share prefix. MyLogger also reads PluginPath,
 * IsWindows and the CPU description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace StreamDeckLogger
{
    public class Tools
    {

        /// <summary>
        /// On Windows this is the MyDocuments folder; elsewhere "Documents" is appended to
        /// MyDocuments.
        /// </summary>
        public static string DocumentsPath
        {
            get
            {
                if (IsWindows)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents");
                }
            }
        }

        private static string TildePath // parent of documents
        {
            get
            {
                if (IsWindows)
                {
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    path = path.Substring(0, path.LastIndexOf("\\"));
                    return path;
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
            }
        }

        /// <summary>
        /// On both platforms this equals DocumentsPath with the folder name appended.
        /// </summary>
        public static string TorreNiaPath
        {
            get
            {
                if (IsWindows)
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorreNia");
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents", "TorreNia");
                }
            }
        }
        /// <summary>
        /// Windows uses MyMusic. Elsewhere "Music" is appended to MyDocuments, beside the Documents
        /// folder that DocumentsPath uses.
        /// </summary>
        public static string MusicPath
        {
            get
            {
                if (IsWindows)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Music");
                }
            }
        }

        /// <summary>
        /// On macOS the application base is used, elsewhere the current directory, and the path is
        /// then cut after the first "sdPlugin". Example: "C:\P\x.sdPlugin\bin" becomes
        /// "C:\P\x.sdPlugin", since 8 is the length of "sdPlugin". A path without that text, or
        /// starting with it at position 0, is returned whole.
        /// </summary>
        public static string PluginPath
        {
            get
            {
                string path;
                if (IsMacOS) // need to get correct base path
                {
                    path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                }
                else
                {
                    path = Environment.CurrentDirectory;
                }
                int pos = path.IndexOf("sdPlugin");
                if (pos > 0)
                {
                    path = path.Substring(0, pos + 8);
                }
                return path;
            }
        }

        /// <summary>
        /// Two blank paths count as equal, and a blank path never equals a non-blank one. Otherwise
        /// both paths are made absolute, relative ones against the current directory, and compared
        /// ignoring case, so "C:\A\..\b" equals "c:\B".
        /// </summary>
        public static bool PathEqual(string path1, string path2)
        {
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
            {
                if (string.IsNullOrWhiteSpace(path1) && string.IsNullOrWhiteSpace(path2))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                string full1 = Path.GetFullPath(path1);
                string full2 = Path.GetFullPath(path2);
                return String.Equals(full1, full2, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Rewrites paths from either platform to local folders. Rules are tried in order: leading
        /// tilde (Windows only), TorreNia, Documents, plugin folder, then folder variables. Any
        /// exception is logged, and the path falls through to variable expansion.
        /// </summary>
        public static string ReplaceKnownPaths(string path, bool log = true)
        {
            // Blank input, including null, comes back unchanged.
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }
            try
            {
                if (path.StartsWith("~")) // we don't support any tilde in the middle of a path
                {
                    if (IsWindows) // on windows we just replace, since ~ is never used for anything else
                    {
                        // The separator after the tilde is dropped, or Combine would discard TildePath.
                        string newpath = Path.Combine(TildePath, path.Substring(1).TrimStart('\\', '/'));
                        // Example: "~/Music/a.mid" becomes TildePath joined with "Music/a.mid",
                        // and FixSeparators then turns the slash into a backslash.
                        newpath = FixSeparators(newpath);
                        // The debug line is written only when the rewrite changed the text and the
                        // caller allowed logging.
                        if (newpath != path)
                        {
                            if (log && MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                        }
                        return newpath;
                    }
                }
                // The rules search an upper-cased copy so they ignore case, while substrings are
                // cut from the original to keep its case. A tilde path on other platforms also
                // arrives here.
                string upath = path.ToUpperInvariant();
                // TorreNia folder, Mac and Windows style paths
                int pos = upath.IndexOf("/TORRENIA/"); // Mac (or missing subfolder Windows)
                if (pos == -1) pos = upath.IndexOf("\\TORRENIA\\"); // Windows
                if (pos != -1)
                {
                    // pos points at the separator before the folder name, so the folder name and
                    // everything after it are kept and joined to DocumentsPath. This rule runs
                    // before the Documents rule, which would otherwise match the same path.
                    string newpath = Path.Combine(DocumentsPath, path.Substring(pos + 1));
                    newpath = FixSeparators(newpath);
                    if (newpath != path)
                    {
                        if (log && MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                    }
                    return newpath;
                }
                // Documents, handles both Mac and Windows
                pos = upath.IndexOf("/DOCUMENTS/"); // Mac
                if (pos == -1) pos = upath.IndexOf("\\DOCUMENTS\\"); // Windows
                if (pos != -1)
                {
                    // 11 is the length of "/DOCUMENTS/", so only what follows the segment is kept.
                    // Example: "D:\Old\Documents\x\y.txt" gives DocumentsPath joined with
                    // "x\y.txt".
                    string newpath = Path.Combine(DocumentsPath, path.Substring(pos + 11));
                    newpath = FixSeparators(newpath);
                    if (newpath != path)
                    {
                        if (log && MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                    }
                    return newpath;
                }
                // This search is case-sensitive, unlike the two above.
                pos = path.IndexOf("se.torrenia.midi.sdPlugin");
                if (pos != -1)
                {
                    // Trailing backslashes, then trailing slashes, are removed before the
                    // remainder is joined. Path.Join, unlike Path.Combine, keeps the first part
                    // even when the remainder starts with a separator. Example: a path ending in
                    // the folder name followed by "/img/a.png" gives PluginPath joined with
                    // "img/a.png"; a path ending at the folder name gives PluginPath alone.
                    string newpath = PluginPath.TrimEnd('\\').TrimEnd('/');
                    // What follows the folder name and its separator, if anything, is appended.
                    int rest = pos + "se.torrenia.midi.sdPlugin".Length + 1;
                    if (rest < path.Length) newpath = Path.Join(newpath, path.Substring(rest));
                    newpath = FixSeparators(newpath);
                    if (newpath != path)
                    {
                        if (log && MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                    }
                    return newpath;
                }
            }
            catch (Exception ex)
            {
                if (log && MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Exception when investigating path '{path}': '{ex}']");
            }
            // Reached when no rule matched or a rule threw.
            return ExpandFolderVariables(path);
        }

        /// <summary>
        /// Example: a share path such as \\srv\a\\b first collapses to \srv\a\b and then gets its
        /// second leading backslash back. Any slash of the other platform then becomes the local
        /// separator.
        /// </summary>
        public static string FixSeparators(string path)
        {
            // A leading double backslash names a network share and is kept.
            bool share = path.StartsWith(@"\\");
            path = path.Replace("//", "/");
            path = path.Replace(@"\\", @"\");
            if (share) path = @"\" + path;
            if (Path.DirectorySeparatorChar == '\\') path = path.Replace('/', Path.DirectorySeparatorChar);
            if (Path.DirectorySeparatorChar == '/') path = path.Replace('\\', Path.DirectorySeparatorChar);
            return path;
        }

        /// <summary>
        /// Environment variables are expanded first, then the four %name% tokens,
        /// case-insensitively, through ReplaceString. Doubled separators are then collapsed as
        /// FixSeparators does, but slashes of the other platform are not converted here.
        /// </summary>
        public static string ExpandFolderVariables(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }
            string newpath = Environment.ExpandEnvironmentVariables(path);
            newpath = ReplaceString(newpath, "%torrenia%", TorreNiaPath);
            newpath = ReplaceString(newpath, "%music%", MusicPath);
            newpath = ReplaceString(newpath, "%documents%", DocumentsPath);
            newpath = ReplaceString(newpath, "%plugin%", PluginPath);
            bool share = newpath.StartsWith(@"\\");
            newpath = newpath.Replace("//", "/");
            newpath = newpath.Replace(@"\\", @"\");
            if (share) newpath = @"\" + newpath;
            return newpath;
        }

        /// <summary>
        /// Lower-cases every occurrence of the token, then replaces the occurrences one by one,
        /// adding or fixing the separator that follows. Example on Windows with a Music path M:
        /// "%MUSIC%/a.mid" becomes "%music%/a.mid", the slash is removed and M plus a backslash is
        /// inserted, giving "M\a.mid". "%music%x" gives "M\x", and "%music%" at the end gives just
        /// M.
        /// </summary>
        private static string ReplaceString(string source, string param, string path)
        {
            string alwaysLower = param.ToLower();
            // The token text is used as a regular-expression pattern here and below; its percent
            // signs and letters have no special meaning there.
            source = Regex.Replace(source, param, alwaysLower, RegexOptions.IgnoreCase);
            var pattern = new Regex(alwaysLower);
            Match match = Regex.Match(source, alwaysLower);
            while (match.Success)
            {
                int endPos = match.Index + alwaysLower.Length;
                if (endPos >= source.Length)
                {
                    source = pattern.Replace(source, path, 1);
                }
                else
                {
                    char after = source[endPos];
                    if (after != '/' && after != '\\')
                    {
                        source = pattern.Replace(source, path + Path.DirectorySeparatorChar, 1);
                    }
                    else
                    {
                        // remove slash if it isn't the platform separator
                        if (after != Path.DirectorySeparatorChar)
                        {
                            source = source.Remove(endPos, 1);
                            source = pattern.Replace(source, path + Path.DirectorySeparatorChar, 1);
                        }
                        else
                        {
                            source = pattern.Replace(source, path, 1);
                        }
                    }
                }
                // The next search ignores case again, and the loop ends when no occurrence
                // remains.
                match = Regex.Match(source, alwaysLower, RegexOptions.IgnoreCase);
            }
            return source;
        }
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// On macOS, Arm64 and x64 get readable names; elsewhere only x64 does, and other values
        /// show as "Unknown" with the enum name. OS and process are both reported only when they
        /// differ, so an x64 process on an Arm64 Mac gives "OS:Apple Silicon (ARM) Process:Intel
        /// X64". Otherwise only the process part is returned, which MyLogger puts in its start
        /// line.
        /// </summary>
        public static string CPU
        {
            get
            {
                var processArchitecture = string.Empty;
                var osArchitecture = string.Empty;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                    {
                        processArchitecture = "Apple Silicon (ARM)";
                    }
                    else if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                    {
                        processArchitecture = "Intel X64";
                    }
                    else
                    {
                        processArchitecture = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                    }

                    if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                    {
                        osArchitecture = "Apple Silicon (ARM)";
                    }
                    else if (RuntimeInformation.OSArchitecture == Architecture.X64)
                    {
                        osArchitecture = "Intel X64";
                    }
                    else
                    {
                        osArchitecture = $"Unknown ({RuntimeInformation.OSArchitecture})";
                    }
                }
                else
                {
                    if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                    {
                        processArchitecture = "Intel X64";
                    }
                    else
                    {
                        processArchitecture = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                    }

                    if (RuntimeInformation.OSArchitecture == Architecture.X64)
                    {
                        osArchitecture = "Intel X64";
                    }
                    else
                    {
                        osArchitecture = $"Unknown ({RuntimeInformation.OSArchitecture})";
                    }
                }

                if (osArchitecture != processArchitecture)
                {
                    return "OS:" + osArchitecture + " Process:" + processArchitecture;
                }
                else
                    return "Process:" + processArchitecture;
            }
        }

    }
}
