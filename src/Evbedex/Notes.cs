/*
 * Decides whether the user is registered, evaluating, or out of evaluation, and keeps that result
 * in static state that every method shares. A name and code are read from the HKCU registry. The
 * code is reshaped, parsed in base 36, checked against a bit-count checksum, and then compared
 * with a SHA-1 of the filtered name plus flags through a modular power. Success fills noteName,
 * noteNumber and noteCode. Without a valid code, a hashed, brace-wrapped evaluation start date is
 * matched against the last 30 days to count the days left. Check must run first, because
 * QuickCheck and QuickerCheck only re-derive or downgrade userStat from the state it leaves.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Evbedex
{
    public class Notes
    {
        /// <summary>
        /// Starts true and is cleared by a Good code test or a matching evaluation date; Check sets
        /// it back to true when the user ends up with no status.
        /// </summary>
        private static bool bigEndian = true;

        /// <summary>
        /// Length of the evaluation window in days; LinesLeft searches today plus this many earlier
        /// days.
        /// </summary>
        private const int evaltime = 30;

        public enum NameCodeTest
        {
            Good,
            MissingName,
            MissingCode,
            CodeCheckSum,
            CodeBadFormat,
            CodeNameMismatch
        }

        public enum UserNote
        {
            Registered,
            Eval,
            Pending,
            None	// Not registered and out of Evals
        }  

        private static String noteName;
        private static int noteNumber;
        private static String key;
        private static BigInteger noteCode;
        private static int notesRemaining = 0;
        /// <summary>
        /// Last status decided by Check or downgraded by the QuickCheck methods; Pending is set
        /// only by writeRegistryInfo.
        /// </summary>
        private static UserNote userStat;

        /// <summary>
        /// Last date tried by LinesLeft, which is the evaluation start date when a match is found;
        /// QuickerCheck compares it with today.
        /// </summary>
        private static DateTime earlier;


        public Notes()
        {
        }

        /// <summary>
        /// Returns true only when RegName and RegCode both exist and pass cursoryNameCodeTest,
        /// which on success also stores the name and serial in the static fields.
        /// </summary>
        public static bool GetNoteInfo()
        {
            RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
            String tempName;
            String tempCode;

            try
            {tempName = (String)RegKey.GetValue("RegName");}
            catch
            {tempName = null;}

            try
            {tempCode = (String)RegKey.GetValue("RegCode");}
            catch
            {tempCode = null;}

            RegKey.Close();

            if (tempName == null) 
            {return false;}

            if (tempCode == null)
            {return false;}

            if (cursoryNameCodeTest(tempName, tempCode) != NameCodeTest.Good)
            {return false;}

            return true;		
        }

        public static void writeRegistryInfo(String name, String code)
        {
            RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch", true);
            RegKey.SetValue("RegName", name);
            RegKey.SetValue("RegCode", code);
            // The values are written without any check, so the status stays Pending until a later
            // Check validates them.
            userStat = UserNote.Pending;
            RegKey.Close();
        }

        public static bool getNoteNumber(String nameunfiltered, BigInteger S, int flags)
        {
            // The hash uses the filtered name, so "Jo Doe" becomes "JODOE", while the unfiltered
            // name is the one stored on success.
            String name = filterName(nameunfiltered);

			key = "LICENSE_KEY_HEX_PLACEHOLDER";

			BigInteger N = new BigInteger(1024);

            BigInteger E = new BigInteger(key, 16);

			// Raises the code value to the power 1024 modulo E; the absolute low int of the result
			// becomes the serial number when the code matches.
			BigInteger xn = S.modPow(N, E);

            xn.ToHexString();

            int num = Math.Abs(xn.IntValue());

            // Drops the low 96 bits so that only the upper part is compared against the hash.
            xn >>= 96;

            xn.ToHexString();

			SHA1 sha = new SHA1CryptoServiceProvider();

            string flags_hex = flags.ToString("X");        
            // Flags are appended in uppercase hex, so flags 10 with the name JODOE hashes the text
            // "JODOEA".
            string s = name + flags_hex;
            byte[] bytename = Encoding.ASCII.GetBytes(s);  
            
            // Four leading zero bytes come before the text; stringToHash hashes with the same
            // layout.
            byte[] s2 = new byte[bytename.Length+4] ;
            bytename.CopyTo(s2,4); ;

            byte[] hash = sha.ComputeHash(s2);
            hash[0] &= 0x7f;
            // in case Java version is negative

            BigInteger val = new BigInteger(hash);
            val.ToHexString();

            // Shifting the 160-bit digest right by 112 leaves its top 48 bits.
            val >>= 112;
            val.ToHexString();

            BigInteger diff = val-xn;

            int diffint = diff.IntValue();

            // A zero difference is the only accepted match; any other result sets the serial to 0,
            // which GetName and GetSerialString read as unregistered.
            if (diffint == 0)
            {
                noteNumber = num;
                noteCode = S;
                noteName = nameunfiltered;
                return true;
            }
            else
            {
                noteNumber = 0;
                return false;
            }
        }


        public static bool isBigEndian
        {
            get
            {return bigEndian;}
        }

        public static String GetSerialString
        {
            get
            {
                if (noteNumber == 0)
                {return "None";}
                return noteNumber.ToString();      		
            }
        }

        public static String GetName
        {
            get 
            {
                if (noteNumber == 0)
                {return ("Not Registered");}
                else
                {return noteName;}
            }
        }



        private static String filterCode1(String unfiltered)
        {
            // The order matters: every 1 becomes l first, and only then does % become 1, so only a
            // typed % ends up as the digit 1.
            String filtered1 = Regex.Replace(unfiltered, @"1", "l");
            String filtered2 = Regex.Replace(filtered1, @"%", "1");
            return filtered2;
        }

        private static String filterCode2(String unfiltered)
        {
            // Removes spaces and hyphens so the thirty characters parse as one base-36 number.
            String filtered = String.Join("", unfiltered.Split(new char[] {' ', '-'}));
            return filtered;
        }

        private static string filterName(String unfiltered)
        {
            String filtered = Regex.Replace(unfiltered, @"\W", "");
            filtered = filtered.ToUpper();
            return filtered;
        }


        public static NameCodeTest cursoryNameCodeTest(string name, string code)
        {
            if (name == "")
                return NameCodeTest.MissingName;
            
			if (code == "") 
				return NameCodeTest.MissingCode;


            String temp = filterCode1(code);
            // The pattern is not anchored, so six hyphen-separated groups of five word characters
            // anywhere in the text pass.
            if (!Regex.IsMatch(temp, @"\w\w\w\w\w-\w\w\w\w\w-\w\w\w\w\w-\w\w\w\w\w-\w\w\w\w\w-\w\w\w\w\w"))
                return NameCodeTest.CodeBadFormat;

            temp = filterCode2(temp);

            BigInteger temp1 = new BigInteger(temp, 36);

            // Bits 0-2 hold the checksum and bits 3-10 the flags; whatever remains after the
            // 11-bit shift is the value checked by getNoteNumber.
            int num4 = temp1.IntValue() & 0x0007;
            int flags = (temp1.IntValue() >> 3) & 0xff;

            temp1 >>= 11;

            int num = bitCountBig(temp1);

            // For example, a remaining value with 13 set bits passes only if its low three bits
            // equal 5.
            if ((num % 8) != num4)
                return NameCodeTest.CodeCheckSum;
			
			if (!getNoteNumber(name, temp1, flags))
				return NameCodeTest.CodeNameMismatch;
			
			bigEndian = false;
			return NameCodeTest.Good;
		}


		private static int bitCountBig(BigInteger num)
		{

			int d = 0;
			BigInteger dd = new BigInteger(num);

			// Walks the value 64 bits at a time and adds up each chunk's count until nothing is
			// left.
			while (dd != (BigInteger)0)
			{
				d += bitCount(dd.LongValue());
				dd >>= 64;
			}
		
			return d;
    
		}

		private static int bitCount(long num)
		{
			int count = 0;
			byte b;

			for (int i=0; i<8; i++)
			{
				b = (byte)(num & 255);
				// Each 2-bit slice indexes "0112", whose characters '0', '1' and '2' are 48 to 50,
				// so four lookups minus 192 give the byte's set bits; for example, 0xFF gives
				// 4*50-192 = 8.
				count += ("0112"[b / 64] +
					     "0112"[(b % 64) / 16] +
					     "0112"[(b % 16) / 4] +
					     "0112"[b % 4])-192;
				num >>= 8;
			}
			return count;
		}

		private static String makeLikeAClass(string hexnum)
		{
			String str;

			// Cuts the hex digest into groups of 8, 4, 4, 4, 4 and 12 characters between braces.
			str = "{" + hexnum.Substring(0, 8) + "-" +
				hexnum.Substring(7, 4) + "-" +
				hexnum.Substring(11, 4) + "-" +
				hexnum.Substring(15, 4) + "-" +
				hexnum.Substring(19, 4) + "-" +
				hexnum.Substring(23, 12) + "}";
			
			return str;
		}


		private static String stringToHash(string inputString)
		{
			SHA1 sha = new SHA1CryptoServiceProvider();

			byte[] bytename = Encoding.ASCII.GetBytes(inputString);
            
			byte[] s2 = new byte[bytename.Length+4] ;
			bytename.CopyTo(s2,4); ;

			byte[] hash = sha.ComputeHash(s2);

			BigInteger val = new BigInteger(hash);

			string hexString = val.ToHexString();

			return hexString;
		}


		public static int LinesLeft()
		{
			String hexString = getRegDateString();
			DateTime x = new DateTime();

			x = DateTime.Today;
			// i = 0 is today, so a date stored today yields 30 and one stored 30 days ago yields
			// 0.
			for (int i=0; i <= evaltime; i++)
			{
				earlier = x.AddDays(-i);
				String hashStr = dateToClass(earlier);

				if (hashStr == hexString)
				{
					// no longer bigEndian
					bigEndian = false;
					return evaltime - i;
				}
			}

			// -1 covers a missing date as well as any stored text that matches no day in the
			// window.
			return -1;		//	say no days left even though registry has been tampered
		}


		private static string dateToClass(DateTime date)
		{
			// The long date text depends on the current culture, so the stored value matches only
			// when the date is formatted the same way.
			string dateString = date.Date.ToLongDateString();
			string hexString = stringToHash(dateString);
			string clas = makeLikeAClass(hexString);
			return clas;
		}


		public static string WriteRegFirstTime()
		{
			DateTime x = new DateTime();
			x = DateTime.Today;

			String hashString = dateToClass(x);

			RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch", true);
			RegKey.SetValue("CLSID", hashString);
			RegKey.Close();
			
			return hashString;
		}

		private static String getRegDateString()
		{
			String hexString;
			RegistryKey RegKey = Registry.CurrentUser.OpenSubKey("Software\\MidaDor\\MidaDorSearch");
			// Defaults to an empty string, which never matches a hashed date, so LinesLeft then
			// returns -1.
			hexString = (String)RegKey.GetValue("CLSID", "");
			RegKey.Close();

			// check to see if hexString has suspicious UUID for expired registration, and no index has been made
			// cannot have written for the first time then deleted index...
			if (hexString.Equals("{3A8F6D62-2878-0043-0F39-8341-824D57F61DF2}") && !FHMain.IndexExists())
			{	
					// weird condition - rewrite date String with today
					hexString = WriteRegFirstTime();
			}
			return hexString;
		}




		/// <summary>
		/// A registered user wins without the evaluation date being read, and days stays -1.
		/// Otherwise days is LinesLeft's result, and any value from 0 to 30 means Eval.
		/// </summary>
		public static UserNote Check(out int days)
		{
			days = -1;
			bool hasNoteInfo = GetNoteInfo();

			if (hasNoteInfo == true) 
			{			
				Constants.DEFAULT_DEPTH = 12;
				userStat = UserNote.Registered;
				return UserNote.Registered;
			}			


			String test = getRegDateString();

			notesRemaining = LinesLeft();
			days = notesRemaining;

			if (notesRemaining >= 0) 
			{
				Constants.DEFAULT_DEPTH = 12;
				userStat = UserNote.Eval;
				return UserNote.Eval;
			}
			else 
			{
				// Reached only with no valid code and no evaluation days left.
				bigEndian = true;
				userStat = UserNote.None;
				return UserNote.None;
			}
		}

		public static UserNote Check()
		{
			int days;
			return Check(out days);
		}

		/// <summary>
		/// Re-runs LinesLeft, so an evaluation that has run out since Check is downgraded to None
		/// with depth 8 and notes "0". The serial is noteNumber as text, which is "0" when
		/// unregistered.
		/// </summary>
		public static UserNote QuickCheck(out string name, out string serial, out string notes)
		{
			// we need to get notesRemaining recheck in case user waits until after evaltime expires and you dont want to check for them all the time frequently
			notesRemaining = LinesLeft();

			//  test is notesRemaining < 0?
			//	and if recheck above confirms, reset userStat and Depth
			if (userStat == UserNote.Eval && notesRemaining < 0)
			{
				notes = "0";
				userStat = UserNote.None;
				Constants.DEFAULT_DEPTH = 8;
			}
			else
				notes = notesRemaining.ToString();

			// these are static so already contain most recent attemped check (above if failed)
			name = noteName;
			serial = noteNumber.ToString();

			return userStat;
		}

		public static UserNote QuickCheck()
		{
			return userStat;
		}

		/// <summary>
		/// Uses only the earlier date from the last LinesLeft call: a start date in the future or
		/// more than 30 days back ends the evaluation without reading the registry.
		/// </summary>
		public static UserNote QuickerCheck()
		{
			// test for rollover date
			if (userStat == UserNote.Eval)
				if ( (earlier > DateTime.Today) || ((DateTime.Today - earlier).Days > evaltime) )
			{
					userStat = UserNote.None;
					Constants.DEFAULT_DEPTH = 8;
			}
			return userStat;
		}
	}
}
