using System;
using System.IO;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using System.Management;
using PdfTools;
using Evbedex.GUI;

namespace Evbedex
{
	/// <summary>
	/// Summary description for Filter.
	/// </summary>
	public class Filter
	{
		#region vars

		const int iSIZE_CUTOFF = 10000000;

		const int minRunMatch = 32;

		private Efs Efs;

		#endregion vars

		#region IFilter_imports

		//----------------------------------------------------------
		// Flags used IN the IFILTER:Init method
		//----------------------------------------------------------		
		
		protected class IFILTER_RETURNED_VALUES
		{
			public static int FILTER_OK = 0;
			public static uint FILTER_E_NO_MORE_TEXT = 0x80041701;
			public static uint FILTER_E_NO_TEXT = 0x80041705;
			public static uint FILTER_S_LAST_TEXT = 0x00041709;
			public static uint FILTER_E_NO_MORE_VALUES = 0x80041702;
			public static uint FILTER_E_NO_VALUES = 0x80041706;
			public static uint FILTER_S_LAST_VALUES = 0x0004170A;
			public static uint FILTER_E_PASSWORD = 0x8004170B;
			public static uint FILTER_E_ACCESS = 0x80041703;
			public static uint FILTER_E_END_OF_CHUNKS = 0x80041700;
			public static uint FILTER_E_EMBEDDING_UNAVAILABLE = 0x80041707;
			public static uint FILTER_E_LINK_UNAVAILABLE = 0x80041708;
			public static uint FILTER_E_UNKNOWNFORMAT = 0x8004170C;
			public static uint FILTER_W_MONIKER_CLIPPED = 0x00041704;
		}

		private class BuffSizeForChunk
		{
			public const int BuffSize = 1024;
		}

		[Flags]
			protected enum IFILTER_INIT : int
		{
			IFILTER_INIT_CANON_PARAGRAPHS = 1, // Unify all paragraph delimiters (e.g. CR, LF, VT) to be FILTER_CR.
			IFILTER_INIT_HARD_LINE_BREAKS = 2, // Indicate hard line breaks with FILTER_CR.
			IFILTER_INIT_CANON_HYPHENS = 4, // Return - and /xAD as /x2D.
			IFILTER_INIT_CANON_SPACES = 8, // Unify all space delimiters (e.g. TAB, space, comma) to be FILTER_SPACE.
			IFILTER_INIT_APPLY_INDEX_ATTRIBUTES = 16, // Return properties marked as indexed.
			IFILTER_INIT_APPLY_CRAWL_ATTRIBUTES = 256, // Return properties marked for use by search crawlers.
			IFILTER_INIT_APPLY_OTHER_ATTRIBUTES = 32, // Return properties not marked as indexed or for use by crawlers.
			IFILTER_INIT_INDEXING_ONLY = 64, // Tune the filter for indexing (as opposed to result set display or other scenarios).
			IFILTER_INIT_SEARCH_LINKS = 128, // Reserved.
			IFILTER_INIT_FILTER_OWNED_VALUE_OK = 512, // Ability to read CHUNK_TEXT from filter.
		}

		//----------------------------------------------------------
		// Flags used IN the IFILTER:GetChunk method
		//----------------------------------------------------------				
		protected enum CHUNK_BREAKTYPE : int
		{
			CHUNK_NO_BREAK = 0,
			CHUNK_EOW = 1,
			CHUNK_EOS = 2,
			CHUNK_EOP = 3,
			CHUNK_EOC = 4,
		}		
		[Flags]
			protected enum CHUNKSTATE : int
		{
			CHUNK_TEXT = 0x1,
			CHUNK_VALUE = 0x2,
			CHUNK_FILTER_OWNED_VALUE = 0x4
		}

		[ StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			protected struct PROPSPEC
		{
			private uint ulKind;
			private uint propid;
			private IntPtr lpwstr;
		}
		//Needs to be sequential, but we don't need any of these?(no need to use them in .NET)
#pragma warning disable 169
		[ StructLayout(LayoutKind.Sequential)]
			protected struct FULLPROPSPEC
		{
			private Guid guidPropSet;
			private PROPSPEC psProperty;
		}
#pragma warning restore 169

		//----------------------------------------------------------
		// Structure used IN the IFILTER:GetChunk method
		//----------------------------------------------------------		
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
			protected struct STAT_CHUNK
		{
			/// <summary>
			/// Field order and Pack = 4 must match the native STAT_CHUNK layout that GetChunk fills
			/// in.
			/// </summary>
			private uint idChunk;
			private CHUNK_BREAKTYPE breakType;
			private CHUNKSTATE flags;
			private uint locale;
			private FULLPROPSPEC attribute;

			private uint idChunkSource;
			private uint cwcStartSource;
			private uint cwcLenSource;
		}
		//--------------------------------------------------------------------	
		// IFilter Interface
		// Use this when you need an instance of IFilter
		//--------------------------------------------------------------------		
		[ComVisible(true)]
		[CLSCompliant(false)]
			// Guid necessary for creation of IFilter through MakeInstanceOf
			[Guid("89BCB740-6119-101A-BCB7-00DD010655AF")]
			[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
			protected interface IFilter
		{
			//--------------------------------------------------------------------	
			// IFilter Methods
			[PreserveSig]
				uint Init([MarshalAs(UnmanagedType.U4)]IFILTER_INIT grfFlags, uint cAttributes,
				[MarshalAs(UnmanagedType.LPArray)] FULLPROPSPEC[] aAttributes, out IntPtr pdwFlags);
			[PreserveSig]
				uint GetChunk([MarshalAs(UnmanagedType.Struct)] out STAT_CHUNK pStat);
			[PreserveSig]
				uint GetText(
				ref int pcwcBuffer, IntPtr awcBuffer);
			//----------------------------------------------------------	
		}  // END IFILTER INTERFACE
		//--------------------------------------------------------------------	
		// IFilter DllImport - need this when using PInvoke
		//--------------------------------------------------------------------		
		//--------------------------------------------------------------------	
		// Load IFilter through PInvoke
		//HRESULT LoadIFilter(WCHAR const *pwcsPath, 
		//					IUnknown *pUnkOuter, void **ppIUnk);
		[DllImport("query.dll")]
		protected static extern int LoadIFilter([MarshalAs(UnmanagedType.LPWStr)] string pwcsPath,
			IntPtr pUnkOuter, [MarshalAs(UnmanagedType.Interface)] out IFilter ppIUnk);
		
		#endregion IFilter_imports

		private Regex regLastWordHyphenated = new Regex(@"[A-Za-z0-9_]+-$");

		public Filter( Efs Efs )
		{
			this.Efs = Efs;
		}	

		//Split this off as a separate function, so we can filter the file name with the same effect as the file contents.
		//Especially useful if file name is attached to search result.
		public static string FilterFunnyChars( string s )
		{
			string sFiltered = s;
			// Runs of four or more dashes, underscores, plus signs or dots are shortened to three,
			// and three or more asterisks to three; apostrophes are dropped and braces become
			// parentheses.
			sFiltered = Regex.Replace( sFiltered, "----+", "---" );
			sFiltered = Regex.Replace( sFiltered, "____+", "___" );
			sFiltered = Regex.Replace( sFiltered, @"\*\*\*+", "***" );
			sFiltered = Regex.Replace( sFiltered, @"\+\+\+\++", "+++" );
			sFiltered = Regex.Replace( sFiltered, @"\.\.\.\.+", "..." );
			sFiltered = Regex.Replace( sFiltered, @"\'","" );
			sFiltered = Regex.Replace( sFiltered, @"\v"," " );
			sFiltered = Regex.Replace(sFiltered, @"{", @"(" );
			sFiltered = Regex.Replace( sFiltered, @"}", @")" );
			// All whitespace, vertical tabs included, collapses to a single space.
			sFiltered = Regex.Replace( sFiltered, @"\s+"," " );
			sFiltered = Regex.Replace( sFiltered, @"  +"," " );			
			return sFiltered;

		}

		private void convert_txt_to_txt2( FileInfo txt, EfsStreamWriter swTxt2 )
		{
			string sNextStart="", sNextXtra="";

			byte[] bTestUTF = new byte[3];

			txt.Refresh();
			if ( ! txt.Exists )
				return;

			StreamReader sr = null;
			try
			{
				FileStream sT = new FileStream( txt.FullName, FileMode.Open, FileAccess.Read );
				int iReadSize = sT.Read( bTestUTF, 0, 3 );
				sT.Close();
				// An empty file writes nothing, not even the surrounding spaces.
				if ( iReadSize < 1 )
					return;
				Encoding eUsed;
				// Encoding comes from the first bytes: a UTF-16 byte-order mark picks the matching
				// Unicode encoding, and anything else falls back to ASCII, including one- and
				// two-byte files.
				if ( iReadSize < 2 )
					eUsed = Encoding.ASCII;
				else if ( iReadSize < 3 )
					if ( bTestUTF[0] == 0xfe && bTestUTF[1] == 0xff )
						eUsed = Encoding.BigEndianUnicode;
					else if ( bTestUTF[0] == 0xff && bTestUTF[1] == 0xfe )
						eUsed = Encoding.Unicode;
					else eUsed = Encoding.ASCII;
				else
					if ( bTestUTF[0] == 0xfe && bTestUTF[1] == 0xff )
						eUsed = Encoding.BigEndianUnicode;
					else if ( bTestUTF[0] == 0xff && bTestUTF[1] == 0xfe )
						eUsed = Encoding.Unicode;
					else if ( bTestUTF[0] == 0xef && bTestUTF[1] == 0xbb && bTestUTF[2] == 0xbf )
						eUsed = Encoding.Unicode; // chg 3-10-07
					else
						eUsed = Encoding.ASCII;

				sr = new StreamReader( txt.OpenRead(), eUsed ); //the only file type we know we want a streamreader streaming
				
				// One space is written before the first line and after the last.
				swTxt2.Write(" ");
				string sLine, sGoodRun;
				while ( (sLine = sr.ReadLine() ) != null )
				{
					// We could just search sLine directly for long runs, but this is faster.
					if ( sLine.Length < minRunMatch )
					{
						if ( winChars.IsMatch( sLine ) )
							sGoodRun = sLine;
						else
						{
							// A skipped line clears the pending start, but a word already carried
							// in sNextXtra still goes onto the next line that is written.
							sNextStart = "";
							continue;					
						}

					}
					else
					{
						Match m = winCharRun.Match( sLine );
						if ( m.Length > 0 )
						{
							sGoodRun = "";
							while ( m.Length > 0 )
							{
								sGoodRun += m.Value;
								m = m.NextMatch();
							}
						}
						else
						{
							sNextStart = "";
							continue; // don't bother with rest of this line...
						}
					}
					sGoodRun = FilterFunnyChars(sGoodRun);
					// Moves a trailing hyphenated word to the front of the next written line: "foo
					// bar-" is written as "foo", and a following "baz" becomes "barbaz".
					if ( Regex.IsMatch( sGoodRun, @"[a-zA-Z]+-$" ) )
					{
						Match m = regLastWordHyphenated.Match( sGoodRun );
						sNextStart = Regex.Replace( m.Value, "-$", "" );
						sGoodRun = regLastWordHyphenated.Replace( sGoodRun, "" );
						sGoodRun = Regex.Replace( sGoodRun, " +$", "" );
						
					}

					swTxt2.WriteLine( sNextXtra + sGoodRun );
					sNextXtra = sNextStart;
					sNextStart = "";
				
				}
				swTxt2.Write(" ");
			} 
			catch (Exception) 
			{
			}
			finally
			{
				if ( sr != null )
					sr.Close();
			}
		}

		public Hashtable GetPdfInfoHash( string pathname )
		{
			string pdfinfotxt = "";

			string[] pdfInfoKeys = Regex.Split( pdfinfotxt, @"[\n\r]+" );

			string[] aInfoArgs;

			Hashtable hashInfoArgs = new Hashtable();

			foreach ( string sKeyLine in pdfInfoKeys )
			{
				if (sKeyLine.IndexOf(":")<0)
					continue;
				// The value is the text after the first colon and any following spaces or tabs;
				// anything after a second colon is dropped.
				aInfoArgs = Regex.Split( sKeyLine, @":[ \t]*" );
				aInfoArgs[0] = aInfoArgs[0].ToLower();
				// Keys are lowercased, and only the first line for a given key is kept.
				if ( ! hashInfoArgs.Contains( aInfoArgs[0] ) )
				{
					aInfoArgs[1] = Regex.Replace( aInfoArgs[1], "\"", "" );
					aInfoArgs[1] = Regex.Replace( aInfoArgs[1], @"[ \t\f]+", " " );	//minimize to one space
					hashInfoArgs[aInfoArgs[0]] =  aInfoArgs[1];
				}
			}
			return hashInfoArgs;
		}

		public bool CreateTxt2File( DatabaseWrapper DBW, FileInfoDB Info, Builder b, InfoEntry s_InfoE, string IndexDirPath
			, out string status  )
		{
			FileInfo t2FI;
			EfsFileInfo tEFI;
			EfsStreamWriter esw = null;
			string sTitle;

			bool okay;

				bool outready = false;
				int idnum;
				FileInfo fi;

				FileSel fileSel = new FileSel();

				byte[] abPathCode = new byte[4096];

				fi = new FileInfo( s_InfoE.sPath );

				outready = false;

				status = "Looking up source file " + s_InfoE.sPath + ".";

				if ( fi.Exists )
				{
					if ( s_InfoE.iNum < 0 ) // new file, not supported in old db file
					{

						status = "Filtering " + s_InfoE.sPath;
						b.show_indexing_status( Info, Info.BatchProgress );
						tEFI = new EfsFileInfo( Efs ); // get number of next file to be indexed
						// iNum is negative here, so the temporary name comes out like "t-1.il";
						// any leftover file is deleted first so a stale one is never converted.
						t2FI = new FileInfo( IndexDirPath + "\\t" + s_InfoE.iNum.ToString() + ".il" );
						if ( t2FI.Exists )
							t2FI.Delete();
						if ( s_InfoE.bSupportedContent )
						{
							esw = new EfsStreamWriter( Efs );
							idnum = tEFI.Num;
							esw.Open( tEFI );
							int iTruePathLen;
							if ( s_InfoE.sMailID == null )
							{
								// File paths are lowercased before encoding; mail IDs are written
								// as given.
								StandardFonts.GetWinBytes(fi.FullName.ToLower(),0,fi.FullName.Length,abPathCode,2);
								iTruePathLen = fi.FullName.Length;
							}
							else
							{
								StandardFonts.GetWinBytes(s_InfoE.sMailID,0,s_InfoE.sMailID.Length,abPathCode,2);
								iTruePathLen = s_InfoE.sMailID.Length;
							}
							// Two-byte little-endian length header ahead of the path bytes written
							// from offset 2; for a 300-character path the header is 0x2C, 0x01,
							// and iTruePathLen + 2 bytes are written.
							abPathCode[0] = (byte)(iTruePathLen & 0xFF);
							abPathCode[1] = (byte)((iTruePathLen>>8) & 0xFF);
							esw.WriteResource( abPathCode, 0, iTruePathLen+2, 0 );
							if ( s_InfoE.sMailID != null )
							{
								MailFile mf = null;
								try
								{
									mf = MailFile.Open( s_InfoE.sPath );
									if ( mf.Filter( s_InfoE.sMailID, s_InfoE.sMailHint, t2FI.FullName ) )
									{
										convert_txt_to_txt2(t2FI,esw);
										t2FI.Delete();
										outready = true;
									}
								}
								catch
								{
								}
								finally
								{
									if ( mf != null )
										mf.Close();
								}
							}
							else if ( Constants.regPdfFile.IsMatch( fi.Name ) )
							{
								try
								{
									PdfExtractor pdfExtractor = new PdfExtractor();
									pdfExtractor.ExtractPdf( s_InfoE.sPath, esw, out sTitle );
									if ( ! Regex.IsMatch( sTitle, @"^\s*$" ) )
										s_InfoE.sTitle = Regex.Replace( sTitle, "\"","");
									outready = true;
								}
								catch
								{
								}
							}
							else if ( Constants.regMp3File.IsMatch( fi.Name ) )
							{
								try
								{
									new ID3Info( s_InfoE.sPath, t2FI.FullName, out s_InfoE.sTitle );
									convert_txt_to_txt2(t2FI,esw);
									t2FI.Delete();
									outready = true;
								}
								catch
								{
								}
							}
							else if ( fileSel.IsMatch( fi.Name ) )	//these get written directly--they are the txt, txt2 and //...//// style files
							{
								convert_txt_to_txt2(fi,esw);
								outready = true;
							}
							else if ( Constants.regHTMLFile.IsMatch( fi.Name ) )
							{
								try
								{
									htmlFilter( s_InfoE.sPath, t2FI.FullName );
									convert_txt_to_txt2(t2FI,esw);
									t2FI.Delete();
									outready = true;
								}
								catch
								{
								}
							}
							else // must be other type: use i-filter
							{
								try
								{
									okay = RunIFilter( s_InfoE.sPath, IndexDirPath + "\\t" + s_InfoE.iNum.ToString() + ".il" );
								}
								catch
								{
									// some sort of error: iFilter.dll probably not registered or corrupted, or bad iFilter.
									okay = false;
								}
								if ( okay )	//.doc will yield .il file here.
								{
									t2FI = new FileInfo( IndexDirPath + "\\t" + s_InfoE.iNum.ToString() + ".il" );
									convert_txt_to_txt2(t2FI,esw);
									t2FI.Delete();
									outready = true;
								}
							}
							// The stream must be closed before its length is read back; an entry
							// is promoted only when something was written, and an empty one is
							// deleted.
							esw.Close();
							tEFI = new EfsFileInfo(Efs, idnum );
							if ( tEFI.Length > 0 )
								Info.Promote( s_InfoE, idnum, DBW );
							else Efs.DeleteFile( idnum );
						}
						// Titles always end up with whitespace collapsed to single spaces, or
						// "Untitled" when none was found.
						if ( s_InfoE.sTitle != null )
							s_InfoE.sTitle = Regex.Replace( s_InfoE.sTitle, @"[\s]+", " " );
						else
							s_InfoE.sTitle = "Untitled";
					}
					else
					{
						if ( s_InfoE.ValidateEfsEntry( Efs ) )
							outready = true;
						else
							outready = false;
					}
				}
			// False when the source file is missing, when no branch produced output, or when an
			// existing entry fails validation.
			return outready;	//if not outready, force load and try to filter again, with error notice...but do the ready ones first! so we can remember....
		}

		/// <summary>
		/// Matches runs of at least minRunMatch characters from a fixed set; the quantifier is
		/// built from the constant, giving "{32,}".
		/// </summary>
		private static Regex winCharRun = new Regex("[\t-\r -\x7F\x00A0-\x00FF\x152-\x0153\x160-\x0161\x0178\x017D-\x017E\x192\x2C6\x2DC\x2013-\x2014\x2018-\x201A\x201C-\x201E\x2020-\x2022\x2026\x2030\x2039-\x203A\x20AC\x2122\xFB01-\xFB02]{"
													+ minRunMatch.ToString() + ",}");
		/// <summary>
		/// Anchored at both ends, so it matches only when the whole line is made of the allowed
		/// characters.
		/// </summary>
		private static Regex winChars = new Regex("^[\t-\r -\x7F\x00A0-\x00FF\x152-\x0153\x160-\x0161\x0178\x017D-\x017E\x192\x2C6\x2DC\x2013-\x2014\x2018-\x201A\x201C-\x201E\x2020-\x2022\x2026\x2030\x2039-\x203A\x20AC\x2122\xFB01-\xFB02]+$");

		private static void htmlFilter( string infile, string outfile )
		{
			StreamReader sr = new StreamReader( infile );

			string s_html = sr.ReadToEnd();
			sr.Close();

			string s_text;

			if ( HTMLOptions.IndexTags )
				s_text = s_html; //Do nothing--we're indexing everything!
			else
				s_text = Regex.Replace( s_html, "<[^>]*>", "", RegexOptions.Singleline );

			StreamWriter sw = new StreamWriter( outfile, false );

			sw.Write( s_text );

			sw.Close();

		}

		private void run_to_completion( string sProgramPath, string sArguments )
		{
			ProcessStartInfo pi = new ProcessStartInfo(
				sProgramPath, sArguments );

			pi.CreateNoWindow = true;
			pi.UseShellExecute = false;

			Process pf = Process.Start( pi );

			// We need to wait for the program to exit before letting the thread set
			// the databasewrapper to primary mode.

			pf.WaitForExit();
		}


		private string run_and_return_stdout( string sProgramPath, string sArguments )
		{
			ProcessStartInfo pi = new ProcessStartInfo(
				sProgramPath, Regex.Replace( sArguments, "/", @"\" ));

			pi.CreateNoWindow = true;
			pi.UseShellExecute = false;
			pi.RedirectStandardOutput = true;

			Process pf = Process.Start( pi );

			// Standard output is read to the end before waiting, so a child that fills the pipe
			// cannot block while this thread waits for it to exit.
			string sStdout = pf.StandardOutput.ReadToEnd();
			pf.WaitForExit();

			return sStdout;
		}

		public static bool RunIFilter( string infile, string outfile )
		{
			IFilter iFilter = null;
			uint code, codeuser=0;
			int chars_or_whatever;
			char[] partial_buffer = null;

			LoadIFilter( infile, new IntPtr(0), out iFilter );
					
			STAT_CHUNK statData;
			IntPtr mem = new IntPtr(0);
			try
			{
				iFilter.Init( 
					IFILTER_INIT.IFILTER_INIT_APPLY_INDEX_ATTRIBUTES,
					0, // number of FULLPROPSPECs
					null, // FULLPROPSPEC list
					out mem); // Some flags we don't care about
			}
			catch
			{
				// The COM object is released on this early exit as well as at the end, so a
				// failing Init does not keep the filter loaded.
				if ( iFilter != null )
					Marshal.ReleaseComObject( iFilter );
				return false;
			}
			IntPtr stat_mem;

			StreamWriter sw = new StreamWriter( outfile );
					
			// Each pass fetches one chunk; the loop ends once GetChunk returns anything other than
			// FILTER_OK, such as FILTER_E_END_OF_CHUNKS.
			while (codeuser == IFILTER_RETURNED_VALUES.FILTER_OK)
			{
				// Get all the chunks in the document.  If the document was an HTML or XML representation,
				// the document would probably be broken into chunks by element or maybe by paragraph.
				codeuser = iFilter.GetChunk( out statData );
				// GetText receives a capacity of BuffSize (1024) UTF-16 characters, so this block
				// must hold at least 1024 × 2 = 2048 bytes; raising BuffSize without growing this
				// allocation would let the filter write past the block.
				stat_mem = Marshal.AllocHGlobal( 2048 );		//ID3 tags need this much space!!
				try
				{

					chars_or_whatever = BuffSizeForChunk.BuffSize;
					// chars_or_whatever goes in as the buffer capacity in characters and comes
					// back as the count actually written, so it is reset before every call.
					code = iFilter.GetText(ref chars_or_whatever, stat_mem);

					// FILTER_S_LAST_TEXT still carries text, so it is written before the next call
					// ends the loop with a no-more-text code.
					while ( (code == IFILTER_RETURNED_VALUES.FILTER_OK)
						|| (code == IFILTER_RETURNED_VALUES.FILTER_S_LAST_TEXT) )
					{						
						partial_buffer = new char[(uint)chars_or_whatever];
						Marshal.Copy( stat_mem, partial_buffer, 0, chars_or_whatever );
						sw.Write( partial_buffer, 0, chars_or_whatever );
						
						chars_or_whatever = BuffSizeForChunk.BuffSize;
						code = iFilter.GetText(ref chars_or_whatever, stat_mem);
					}
				}
				catch
				{}
				// Freed on every pass, including after a swallowed exception, so each chunk's
				// block is released before the next is allocated.
				Marshal.FreeHGlobal( stat_mem );
			}
			sw.Close();
			Marshal.ReleaseComObject( iFilter );
			return true;
		}
	}
}
