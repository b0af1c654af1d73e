using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evbedex {
	/// <summary>
	/// The values of one search: the simple query or the advanced form's fields,
	/// and the range of results to show.
	/// </summary>
	public class SearchEventArgs : EventArgs {
		public SearchMode Mode = SearchMode.Simple;
		public string SimpleQuery = "";
		public string AdvancedAll = "";
		public string AdvancedAny = "";
		public string AdvancedPhrase = "";
		public string AdvancedWithout = "";
		public string AdvancedModified = "";
		public string AdvancedFilename = "";
		public int SearchStart;
		public int SearchEnd;

		public SearchEventArgs() {
		}

		public SearchEventArgs(SearchEventArgs e) {
			Mode = e.Mode;
			SimpleQuery = e.SimpleQuery;
			AdvancedAll = e.AdvancedAll;
			AdvancedAny = e.AdvancedAny;
			AdvancedPhrase = e.AdvancedPhrase;
			AdvancedWithout = e.AdvancedWithout;
			AdvancedModified = e.AdvancedModified;
			AdvancedFilename = e.AdvancedFilename;
			SearchStart = e.SearchStart;
			SearchEnd = e.SearchEnd;
		}

		/// <summary>
		/// Splits the simple query into the advanced fields: plain words must all be found,
		/// "quoted words" are exact phrases and -word excludes a word. Mode becomes Advanced.
		/// An unmatched quote, empty quotes or a dash with no word are dropped; then the
		/// corrected query is given back and the result is true.
		/// </summary>
		public bool ParseSimpleQuery(out string newQuery) {
			bool corrected = false;
			string query = SimpleQuery;
			if ((query.Length - query.Replace("\"", "").Length) % 2 == 1) {
				query = query.Remove(query.LastIndexOf('"'), 1);
				corrected = true;
			}
			ArrayList phrases = new ArrayList();
			string all = "";
			string without = "";
			foreach (Match m in Regex.Matches(query, "\"[^\"]*\"|[^ \"]+")) {
				string term = m.Value;
				if (term[0] == '"') {
					term = Regex.Replace(term.Trim('"'), " +", " ").Trim();
					if (term == "") {
						corrected = true;
					} else {
						phrases.Add(term);
					}
				} else if (term[0] == '-') {
					term = term.TrimStart('-');
					if (term == "") {
						corrected = true;
					} else {
						without += term + " ";
					}
				} else {
					all += term + " ";
				}
			}
			AdvancedAll = all.Trim();
			AdvancedWithout = without.Trim();
			if (phrases.Count == 1) {
				AdvancedPhrase = (string)phrases[0];
			} else if (phrases.Count > 1) {
				AdvancedPhrase = "\"" + String.Join("\" \"", (string[])phrases.ToArray(typeof(string))) + "\"";
			} else {
				AdvancedPhrase = "";
			}
			AdvancedAny = "";
			AdvancedModified = "";
			AdvancedFilename = "";
			Mode = SearchMode.Advanced;
			ConstructSimpleQuery();
			newQuery = SimpleQuery;
			return corrected;
		}

		/// <summary>
		/// Puts the advanced fields back into one line (the search terms printed with the
		/// results): words "phrase" -word as the simple query has them, then any(...),
		/// date(...) and name(...) for the fields it has no form for.
		/// </summary>
		public void ConstructSimpleQuery() {
			string query = AdvancedAll;
			if (AdvancedPhrase != "") {
				query += (AdvancedPhrase.IndexOf('"') >= 0) ? " " + AdvancedPhrase : " \"" + AdvancedPhrase + "\"";
			}
			if (AdvancedAny != "") {
				query += " any(" + AdvancedAny + ")";
			}
			if (AdvancedWithout != "") {
				query += " -" + Regex.Replace(AdvancedWithout, " +", " -");
			}
			if (AdvancedModified != "") {
				query += " date(" + AdvancedModified + ")";
			}
			if (AdvancedFilename != "") {
				query += " name(" + AdvancedFilename + ")";
			}
			SimpleQuery = query.Trim();
		}
	}
}
