using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dorico
{
	class Tools
	{		
        public static string DocumentsPath // Should be rproperly written but just add documents for mac
        {
            get
            {
                if (IsWindows)
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents");
            }
        }
        
        /// <summary>
        /// Path to home folder in Mac, uses one more layer in windows
        /// </summary>
        private static string TildePath
        {
            get
            {
                // Strips the last segment of the Documents path; "C:\Users\me\Documents" gives
                // "C:\Users\me".
                if (IsWindows)
                {
                    string s = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    s = s.Substring(0, s.LastIndexOf(@"\"));
                    return s;
                }
                else
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
        }
        public static string TorreNiaPath
        {
            get
            {
                if (IsWindows)
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Trevliga Spel");
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents", "Trevliga Spel");
            }
        }
        public static string MusicPath
        {
            get
            {
                if (IsWindows)
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Music");
            }
        }

        public static string PluginPath
        {
            get
            {
                // New method to get pluginpath (even working on Mac)
                string plugpath = IsMacOS ? AppDomain.CurrentDomain.SetupInformation.ApplicationBase : Environment.CurrentDirectory; // Previously Environment.CurrentDirectory did not work on Mac

                int inx = plugpath.IndexOf("sdPlugin");
                if (inx > 0)
                {
                    plugpath = plugpath.Substring(0, inx + 8); // Cut off after sdPlugin
                }

                return plugpath;
            }
        }
        public static string StreamLogPath
        {
            get
            {
                if (IsWindows)
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck", "logs");
                else
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "ElgatoStreamDeck");
            }
        }
        public static bool PathEqual(string path1, string path2)
        {
            if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
            {
                if (string.IsNullOrWhiteSpace(path1) && string.IsNullOrWhiteSpace(path2))
                    return true;
                else
                    return false;
            }
            string p1 = Path.GetFullPath(path1);
            string p2 = Path.GetFullPath(path2);

            return string.Equals(p1, p2, StringComparison.OrdinalIgnoreCase);
        }

        internal static object OnOneRow(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            return text.Replace(Environment.NewLine, "¤")
                .Replace("\n", "¤");
        }

        /// <summary>
        /// ~ in front of a path means "home" in linux environments like Elgato's SD software on Mac.
        /// We should think about if we should use a plugin setting for all knowns paths to be used for
        /// users with different settings than the typical ones.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ReplaceKnownPaths(string path, bool log = true)
		{
			if (string.IsNullOrWhiteSpace(path)) return path;

			try
			{
				// "~" is expanded only on Windows; elsewhere the path continues to the later rules
				// with the tilde kept.
				if (path.StartsWith("~"))
				{
                    if(IsWindows)
                    {
                        // The separator after the tilde is dropped, or Combine would discard TildePath.
                        string s = Path.Combine(TildePath, path.Substring(1).TrimStart('\\', '/'));
                        s = FixSeparators(s);
                        if (s != path)
                        {
                            if (log && MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
                        }
                        return s;
                    }
				}
				string upath = path.ToUpperInvariant();
				// The substring keeps "Trevliga Spel\..." and puts it under DocumentsPath, so a
				// path from another user or machine is rebased onto this one.
				int inx = upath.IndexOf(@"/TREVLIGA SPEL/"); if(inx==-1) inx = upath.IndexOf(@"\TREVLIGA SPEL\");
				if (inx != -1)
				{
					string s = Path.Combine(DocumentsPath, path.Substring(inx + 1));
					s = FixSeparators(s);
					if (s != path)
					{
						if (log && MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
					}
					return s;
				}
				inx = upath.IndexOf(@"/DOCUMENTS/"); if (inx == -1) inx = upath.IndexOf(@"\DOCUMENTS\");
				if (inx != -1)
				{
					// 11 is the length of "/DOCUMENTS/", so only the part after that segment is
					// kept.
					string s = Path.Combine(DocumentsPath, path.Substring(inx + 11));
					s = FixSeparators(s);
					if (s != path)
					{
						if (log && MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
					}
					return s;
				}                

                // Ta bort ###.sdContent, notera case!
                int inxpp = path.IndexOf("se.torrenia.midi.sdPlugin");
                if(inxpp != -1)
                {
                    string s = PluginPath.TrimEnd('\\').TrimEnd('/');
                    // What follows the folder name and its separator, if anything, is appended.
                    int rest = inxpp + "se.torrenia.midi.sdPlugin".Length + 1;
                    if (rest < path.Length)
                        s = Path.Join(s, path.Substring(rest));
                    s = FixSeparators(s);
                    if (s != path)
                    {
                        if (log && MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
                    }
                    return s;
                }                

            }
            catch (Exception ex)
			{
				if (log && MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Exception when investigating path '{path}': '{ex}']");
			}

            // Reached when no rule matched or one threw; placeholders and environment variables
            // are still expanded.
            return ExpandFolderVariables(path);
		}

        /// <summary>
        /// Replace // and \\ with Path.DirectorySeparatorChar
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string FixSeparators(string path)
        {
            // Collapses doubled separators first so a joined "dir/" + "/file" does not leave an
            // empty segment. A leading double backslash names a network share and is kept.
            bool share = path.StartsWith(@"\\");
            path = path.Replace(@"//", "/");
            path = path.Replace(@"\\", @"\");
            if (share) path = @"\" + path;
            if (Path.DirectorySeparatorChar=='\\') path=path.Replace('/', Path.DirectorySeparatorChar);
            if (Path.DirectorySeparatorChar=='/') path=path.Replace('\\', Path.DirectorySeparatorChar);
            return path;
        }

        /// <summary>
        /// Expand user, Trevliga Spel, music, documents and plugin in a path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ExpandFolderVariables(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;

            // %VAR% environment variables expand first; the %torrenia%-style names stay untouched
            // unless an environment variable of the same name exists.
            string s = Environment.ExpandEnvironmentVariables(path);
            s = ReplaceString(s, "%torrenia%", TorreNiaPath);
            s = ReplaceString(s, "%music%", MusicPath);
            s = ReplaceString(s, "%documents%", DocumentsPath);
            s = ReplaceString(s, "%plugin%", PluginPath);
            bool share = s.StartsWith(@"\\");
            s = s.Replace("//", "/");
            s = s.Replace("\\\\", "\\");
            if (share) s = @"\" + s;

            return s;
        }
        /// <summary>
        /// Replaces each placeholder, in any case, with the path and exactly one native separator;
        /// "%music%/x" on Windows gives "C:\Users\me\Music\x". A placeholder at the end gets no
        /// separator.
        /// </summary>
        private static string ReplaceString(string source, string param, string path)
        {
            string rep = param.ToLower();
            // The placeholder is lowered first so the case-sensitive regex below finds every
            // variant.
            source = Regex.Replace(source, param, rep, RegexOptions.IgnoreCase);
            Regex regex = new Regex(rep);

            Match match = Regex.Match(source, rep);
            while (match.Success)
            {
                int i = match.Index + rep.Length;
                if (i >= source.Length) // End of the string
                {
                    source = regex.Replace(source, path, 1);// Replace param with path
                }
                else
                {
                    char c = source[i];
                    switch (c)
                    {
                        case '/':
                        case '\\':
                            if (c != Path.DirectorySeparatorChar) // Wrong kind of separator
                            {
                                source = source.Remove(i, 1);
                                source = regex.Replace(source, path + Path.DirectorySeparatorChar, 1); // Replace param with path
                                break;
                            }
                            source = regex.Replace(source, path, 1); // Replace param with path
                            break;
                        default: // No separator
                            source = regex.Replace(source, path + Path.DirectorySeparatorChar, 1); // Replace param with path
                            break;
                    }
                }
                match = Regex.Match(source, rep, RegexOptions.IgnoreCase);
            }
            return source;
        }

        public static bool IsWindows
        {
            get
            {
                return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            }
        }

        public static bool IsMacOS
        {
            get
            {
                return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            }
        }
    }
}
