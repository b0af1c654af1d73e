using System;
using System.Text.RegularExpressions;

namespace Evbedex
{
	/// <summary>
	/// A selection of file names by wildcard patterns.  A new FileSel selects the plain text
	/// files, which are indexed as they are and opened with a text editor.
	/// </summary>
	public class FileSel
	{
		const string TEXT_FILES = "*.txt *.text *.log *.ini *.csv";

		Regex regex;
		public string applicationPath;

		public FileSel()
		{
			string pattern, terms, bad;
			makeRegex(TEXT_FILES, out pattern, out terms, out bad, true);
			regex = new Regex(pattern, RegexOptions.IgnoreCase);
			applicationPath = Environment.OSVersion.Platform == PlatformID.Unix ? "xdg-open" : "notepad.exe";
		}

		public bool IsMatch(string name)
		{
			return regex.IsMatch(name);
		}

		/// <summary>
		/// Turns a file name specification (terms split by spaces, commas or semicolons, each with
		/// the wildcards * and ?) into a regex that matches a whole name when any term matches it:
		/// ^...$ around each term, the form DatabaseWrapper's file name search takes.  Unless
		/// wholeName, a term without wildcards matches anywhere in a name.  terms gets the
		/// specification as used; false is returned, with the term in bad, when a term holds
		/// a character that no file name has.
		/// </summary>
		public static bool makeRegex(string spec, out string regex, out string terms, out string bad, bool wholeName)
		{
			regex = "";
			terms = "";
			bad = "";
			foreach (string term in Regex.Split(spec.Trim(), @"[ ,;]+"))
			{
				if (term == "")
				{
					continue;
				}
				if (Regex.IsMatch(term, @"[\\/:""<>|]"))
				{
					bad = term;
					return false;
				}
				string t = term;
				if (!wholeName && t.IndexOfAny(new char[] { '*', '?' }) < 0)
				{
					t = "*" + t + "*";
				}
				terms += (terms == "" ? "" : " ") + t;
				regex += (regex == "" ? "^" : "|^") + Regex.Escape(t).Replace(@"\*", "[^<>]*").Replace(@"\?", "[^<>]") + "$";
			}
			if (regex == "")
			{
				bad = spec;
				return false;
			}
			return true;
		}
	}
}
