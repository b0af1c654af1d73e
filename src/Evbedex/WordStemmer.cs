/*
 * Expands search words into likely inflected and spelling variants. Each word is stripped of
 * common suffixes to get base forms. Each base form gets endings added back (s, ing, er, es, ed),
 * the original word gets suffix swaps such as ise/ize and able/ible, and a few fixed word pairs
 * are added. Results keep first-seen order with duplicates removed; in list input, quoted words
 * and terms with an inner space pass through unexpanded.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;

namespace Evbedex
{
     class WordStemmer
    {

	/// <summary>
	/// Each pattern anchors a suffix at the word's end and is used both to test and to replace.
	/// </summary>
	private Regex reg_s = new Regex(@"s$");
	private Regex reg_e = new Regex(@"e$");
	private Regex reg_er = new Regex(@"er$");
	private Regex reg_es = new Regex(@"es$");
	private Regex reg_ers = new Regex(@"ers$");
	private Regex reg_ed = new Regex(@"ed$");
	private Regex reg_ing = new Regex(@"ing$");
	private Regex reg_eer = new Regex(@"eer$");
	private Regex reg_ier = new Regex(@"ier$");
	private Regex reg_ly = new Regex(@"ly$");
	private Regex reg_ise = new Regex(@"ise$");
	private Regex reg_ize = new Regex(@"ize$");
	private Regex reg_or = new Regex(@"or$");
	private Regex reg_our = new Regex(@"our$");
	private Regex reg_y = new Regex(@"y$");
	private Regex reg_ies = new Regex(@"ies$");
	private Regex reg_able = new Regex(@"able$");
	private Regex reg_ible = new Regex(@"ible$");
	private Regex reg_ance = new Regex(@"ance$");
	private Regex reg_ence = new Regex(@"ence$");

	/// <summary>
	/// A vowel (y included) followed by one of a set of consonants at the end; it decides consonant
	/// doubling and when to restore a final e.
	/// </summary>
	private Regex reg_VC = new Regex(@"[aeiouy][bdfglmnpstv]$");
	private Regex reg_vowel= new Regex(@"[aeiou]$");

        public WordStemmer()
        {
        }
    
        /// <summary>
        /// Expands every word into one shared list, then DeleteDups so a variant produced by
        /// several words appears once, at its first position.
        /// </summary>
        public ArrayList Expand(ArrayList words)
        {
            ArrayList newWords = new ArrayList();        
            foreach (string str in words)
            {
                Expand(str, newWords);
            }
            return DeleteDups(newWords);
        } 
        
		
        /// <summary>
        /// A word that opens with a quote and has more than two characters loses its first and last
        /// characters before expansion, so a quoted single word is expanded here, unlike a quoted
        /// word given in a list.
        /// </summary>
        public ArrayList Expand(string word)
        {
            ArrayList words = new ArrayList();
            if (word.IndexOf('"') == 0)
				if (word.Length > 2)
					words.Add(word.Substring(1, word.Length - 2));
				else
					words.Add(word);
			else
				words.Add(word);
            return Expand(words);
        } 
		      
		
		private void Expand(string word, ArrayList words)
		{
			// Quoted terms lose their first and last characters and are added without expansion; a
			// quote-led word of two or fewer characters is added unchanged.
			if (word.IndexOf('"') == 0)
			{
				if (word.Length > 2)
				{
					words.Add(word.Substring(1, word.Length - 2));
					return;
				}
				words.Add(word);
				return;
			}
			
			if (word.IndexOf(' ') > 0) // Two-word terms are just added and not expanded.
			{
				words.Add(word);
				return;
			}

			string tmp;     
			ArrayList newWords = new ArrayList();
			newWords.Add(word);	
			if (reg_s.IsMatch(word))
				newWords.Add(reg_s.Replace(word,""))	;
			if (reg_er.IsMatch(word))
			    newWords.Add(reg_er.Replace(word,""))	;
			if (reg_ers.IsMatch(word))
				newWords.Add(reg_ers.Replace(word,""))	;
			if (reg_ed.IsMatch(word))
				newWords.Add(reg_ed.Replace(word,""))	;
			// For -ing, a doubled final letter is undone (running gives run); otherwise a
			// vowel-consonant ending also yields an e form (hoping gives hope as well as hop).
			// Stems of two letters or fewer are dropped.
			if (reg_ing.IsMatch(word))
			{
				tmp = reg_ing.Replace(word,"");
				if (tmp.Length > 2)
				{
					if (tmp[tmp.Length-2] == tmp[tmp.Length-1])
							tmp=tmp.Substring(0, tmp.Length-1);
					else if (reg_VC.IsMatch(tmp))
						newWords.Add(tmp+"e");
					
					newWords.Add(tmp);
				}
			}
			if (reg_eer.IsMatch(word))
				newWords.Add(reg_eer.Replace(word,""))	;
			if (reg_ier.IsMatch(word))
				newWords.Add(reg_ier.Replace(word,""))	;
			if (reg_ly.IsMatch(word))
				newWords.Add(reg_ly.Replace(word,""))	;
			if (reg_ise.IsMatch(word))
				newWords.Add(reg_ise.Replace(word,""))	;
			if (reg_ize.IsMatch(word))
				newWords.Add(reg_ize.Replace(word,""))	;


			 
			 
			// Every base form, the word itself included, gets s added; forms not ending in ing
			// also get ing, er, es and ed on a stem with the final consonant doubled after a vowel
			// or the final e dropped, so stop yields stopping and use yields using.
			foreach (string newword in newWords)
			{
				words.Add(newword);
				words.Add(newword + "s");							
				if (!reg_ing.IsMatch(newword))
				{
								if (reg_VC.IsMatch(newword)) // where the word ends with vowel-consonant, double the consonant
									tmp = newword + newword[newword.Length - 1];  // e.g. stop -> stopping
								else if (reg_e.IsMatch(newword))   //  where the word ends with e, remove e. e.g. use -> using
									tmp = newword.Substring(0, newword.Length - 1);
								else  // Otherwise use the word as it is.
									tmp = newword;
				
							words.Add(tmp + "ing");
							words.Add(tmp + "er");
							words.Add(tmp + "es");	
							words.Add(tmp + "ed");
				}
						
			}
 
 

			// Swaps apply to the original word only and add the swapped form without further
			// inflection.
			if (reg_ise.IsMatch(word))
				words.Add(reg_ise.Replace(word,"ize"));
			if (reg_ize.IsMatch(word))
				words.Add(reg_ize.Replace(word,"ise"));
			if (reg_or.IsMatch(word))
				words.Add(reg_or.Replace(word,"er"));
			if (reg_er.IsMatch(word))
				words.Add(reg_er.Replace(word,"or"));
			if (reg_our.IsMatch(word))
				words.Add(reg_our.Replace(word,"or"));
			if (reg_y.IsMatch(word))
				words.Add(reg_y.Replace(word,"ies"));
			if (reg_ies.IsMatch(word))
				words.Add(reg_ies.Replace(word,"y"));
			if (reg_able.IsMatch(word))
				words.Add(reg_able.Replace(word,"ible"));
			if (reg_ible.IsMatch(word))
				words.Add(reg_ible.Replace(word,"able"));
			if (reg_ance.IsMatch(word))
				words.Add(reg_ance.Replace(word,"ence"));
			if (reg_ence.IsMatch(word))
				words.Add(reg_ence.Replace(word,"ance"));
	       
			// Fixed pairs are added on top of the rules; any duplicates they create, such as
			// colour to color, which the our rule already gives, are removed by DeleteDups.
			if (word == "color")
				words.Add("colour");

			if (word == "colour")
				words.Add("color");

			if (word == "licence")
				words.Add("license");
			
			if (word == "license")
				words.Add("licence");

			if (word == "his")
				words.Add("her");

			if (word == "his")
				words.Add("their");

			if (word == "her")
				words.Add("his");

			if (word == "her")
				words.Add("their");

			if (word == "their")
				words.Add("his");

			if (word == "their")
				words.Add("her");

			if (word == "receive")
				words.Add("recieve");
			if (word == "recieve")
				words.Add("receive");

            }

		/// <summary>
		/// Keeps the first occurrence of each string in order, with a Hashtable as the seen set;
		/// matching is exact and case-sensitive.
		/// </summary>
		private ArrayList DeleteDups(ArrayList words)
			{
				Hashtable hash = new Hashtable();
				ArrayList newWords = new ArrayList();
				
				foreach (string str in words)
					if (!hash.Contains(str))
						{
							hash.Add(str, true);
							newWords.Add(str);
						}
				
				return newWords;
			}
			
 

    }
}
