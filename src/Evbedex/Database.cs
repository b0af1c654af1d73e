/*
 * Reads and writes one .il index database: a fixed header at offset 0, index text from 0xC0, a
 * bucketed hash table of terms, and trailing sections for file info, a grep string, sorted dates
 * and two bitmaps. The writer side starts with OpenDatabaseWriter, which reserves the header.
 * Index text then goes through Write/WriteLine, and CloseIndexTextWriter,
 * GenerateHash/CloseHashWriter and CopyInfo follow. CopyInfo appends each later section where the
 * previous one ended. CloseDatabaseWriter rewrites the header with the final offsets. The reader
 * side opens the file through reference-counted OpenDb, and LookupDb hashes a term, walks its
 * bucket chain, decodes the stored postings and caches the resulting table per term.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections;
using PdfTools;
using Evbedex.GUI;
using Virtual;

namespace Evbedex
{
	/// <summary>
	/// Summary description for Database.
	/// </summary>
	public class Database
	{
		// 1: encodedIndex
		// 3: mailinfo
		static Regex regCleanupFiles = new Regex(@"^(([dt]?\d+\.il)|(izz\.il)|(izd\.il)|(dzz\.il)|(dzd\.il)|(newsecondary\.il))$");
		Regex regNewline = new Regex(@"\n");
		/// <summary>
		/// Bit positions inside dbFlags: EncodedIndex is bit 0, HashFormat spans bits 1 and 2, and
		/// MailInfo sits above it at bit 3.
		/// </summary>
		const int EncodedIndexPos = 0;
		const int HashFormatPos = 1;   // 2 bits
		const int MailInfoPos = 3;

		/// <summary>
		/// Only records the name and resets state; no stream exists until OpenDb or
		/// OpenDatabaseWriter opens one, so Position reads 0 until then.
		/// </summary>
		public Database(string name, TextBox w_tw)
		{
			Valid = false;
			OpenCount = 0;
			fileName = name;
			deletedFilesList = new ArrayList();
		}

		public bool EncodedIndex
		{
			get { return (dbFlags & (1 << EncodedIndexPos)) == (1 << EncodedIndexPos); }
			// Clears bit 0, then ORs in 1 or 0, leaving every other flag bit as it was.
			set { dbFlags = dbFlags & ~((ulong)(1 << EncodedIndexPos)) | (ulong)(value ? (1 << EncodedIndexPos) : 0);  }
		}
		public int HashFormat
		{
			get { return (int)((dbFlags >> HashFormatPos) & 3); }
			// Clears bits 1 and 2, then ORs in value shifted by one; for example value 1 sets
			// dbFlags bit 1 (adds 2), and BytesPerEntry then reads 10.
			set { dbFlags = dbFlags & ~((ulong)(3 << HashFormatPos)) | ((ulong)value << HashFormatPos);  }
		}
		public bool MailInfo
		{
			get { return (dbFlags >> MailInfoPos & 1) == 1; }
			set { dbFlags = dbFlags & ~((ulong)(1 << MailInfoPos)) | (ulong)(value ? (1 << MailInfoPos) : 0);  }
		}

		public IndexEntry.Format IndexEntryFormat
		{
			// The encoded flag selects the byte-packed postings read by GetIndexHex; otherwise
			// postings are the text lines read by GetIndexString.
			get { return EncodedIndex ? IndexEntry.Format.Hex : IndexEntry.Format.String; } 
		}

		public static void CleanupAppDir()
		{
			// Deletes files in the application data folder whose names match regCleanupFiles:
			// numbered .il files such as 12.il, d12.il or t12.il, plus izz.il, izd.il, dzz.il,
			// dzd.il and newsecondary.il. Subfolders are not visited.
			DirectoryInfo di = new DirectoryInfo(Constants.sApplicationData);
			FileSystemInfo[] fsi = di.GetFiles();
			foreach (FileSystemInfo fi in fsi)
			{
				if (regCleanupFiles.IsMatch(fi.Name))
					fi.Delete();
			}
		}

		public string FileName
		{
			get { return fileName; }
		}

		int MagicNumber;
		/// <summary>
		/// Written as the first four-byte field of every header by WriteDatabaseDescriptor.
		/// </summary>
		const int magic = 1229703327;
		int DbVersionNumber = 0;
		string CreatorVersion = "";
		/// <summary>
		/// Packed flag word, stored as eight little-endian bytes right after the version fields of
		/// the header.
		/// </summary>
		ulong dbFlags = 0;

		/// <summary>
		/// Header counters and section positions, written by WriteDatabaseDescriptor and read by
		/// ReadDatabaseDescriptor as 8-byte little-endian values in this order. Section offsets are
		/// absolute file positions. Offsets stored in hash buckets are relative to IndexTextOffset.
		/// </summary>
		long infoEntryCount = 0;
		int indexableFileCount = 0;
		int indexedFileCount = 0;
		long indexTermCount = 0;
		long indexTextOffset = 0;
		long indexTextLength = 0;
		long HashTableOffset = 0;
		long HashTableCount = 0;
		long OvflTableOffset = 0;
		long OvflTableCount = 0;
		long fileInfoOffset = 0;
		long fileInfoLength = 0;
		long fileGrepOffset = 0;
		int fileGrepLength = 0;		
		long fileDatesOffset = 0;
		long fileDatesLength = 0;
		long fileValidOffset = 0;
		long fileValidLength = 0;
		long numUsedOffset = 0;
		long numUsedLength = 0;

		bool Valid = false;
		string DirPath;
		string fileName;
		/// <summary>
		/// With no stream open, the getter returns 0 and the setter does nothing.
		/// </summary>
		public long Position
		{
			get { return fsDB==null?0:fsDB.Position; }
			set { if (fsDB!=null) fsDB.Position = value; }
		}

		public long InfoEntryCount { get {	return infoEntryCount; }	}
		public ulong DbFlags { get { return dbFlags; } }
		public int IndexableFileCount { get {	return indexableFileCount; }	}
		public int IndexedFileCount { get {	return indexedFileCount; }	}
		public long IndexTermCount { get { return indexTermCount;} set {indexTermCount = value;} }
		public long IndexTextOffset { get { return indexTextOffset;} set {indexTextOffset = value;} }
		public long IndexTextLength { get { return indexTextLength;} set {indexTextLength = value;} }

		/// <summary>
		/// Filled by OpenDb from the last integer of the file info section, which CopyInfo writes
		/// as inf.iLast.
		/// </summary>
		public int InfoCount { get {	return infoCount; } }
		public long FileInfoOffset { get {	return fileInfoOffset; }	}
		public long FileInfoLength { get {	return fileInfoLength; }	}
		public long FileGrepOffset { get {	return fileGrepOffset; }	}
		public int FileGrepLength { get {	return fileGrepLength; }	}
		public long FileDatesOffset { get {	return fileDatesOffset; }	}
		public long FileDatesLength { get {	return fileDatesLength; }	}
		public long FileValidOffset { get {	return fileValidOffset; }	}
		public long FileValidLength { get {	return fileValidLength; }	}
		public long NumUsedOffset { get {	return numUsedOffset; }	}
		public long NumUsedLength { get {	return numUsedLength; }	}

		int ActiveEntries = 0;
		int OpenCount = 0;

		long totalFilenameBytes = 0;

		ClearFileBlock fsDB;
		ClearFileVBA vabDictHash;

		/// <summary>
		/// Hash-writer state: lXoff is the index-text offset given to the next entry, iSize the
		/// number of primary buckets, and iOvfl the next free overflow bucket number, which starts
		/// at iSize.
		/// </summary>
		long lXoff;
		long iCount;
		long iSize;
		long iOvfl;
		bool bOpened;

		int infoCount;
		long InfoTableOffset;

		/// <summary>
		/// Looks up entry i through the table of 4-byte offsets that CopyInfo places near the end
		/// of the info section. Each offset is relative to FileInfoOffset, so the entry's line is
		/// read from FileInfoOffset plus that value.
		/// </summary>
		public InfoEntry GetInfo(int i)
		{
			// Indices above InfoCount yield null rather than reading past the offset table.
			if (i > InfoCount) return null;
			// Entry numbers are 1-based; for i = 3 the offset is read from InfoTableOffset + 8.
			long ptr = InfoTableOffset + ((i-1) * 4);
			fsDB.Position = ptr;
			long fp = ReadInteger();
			fsDB.Position = FileInfoOffset + fp;
			string line = fsDB.ReadLine();

			InfoEntry ie;
			// A line under five characters holds no usable entry, so a placeholder marked as
			// having no source is returned instead.
			if (line.Length < 5)
			{
				ie = new InfoEntry(i,"obsolete file\\"+i, "obsolete file");
				ie.bSrcExists = false;
			}
			else ie = new InfoEntry(line);
			
			return ie;
		}

		public static void Rename(string s1, string s2)
		{
			// All the static helpers address "<application data>\<name>.il"; MoveTo throws if the
			// target already exists.
			FileInfo fi = new FileInfo(Constants.sApplicationData + "\\" + s1 + ".il");
			fi.MoveTo(Constants.sApplicationData + "\\" + s2 + ".il");
		}

		public static void Delete(string s)
		{
			// File.Delete does not throw when the file is absent.
			File.Delete(Constants.sApplicationData + "\\" + s + ".il");
		}

		public static void Move(string s, string newLocation)
		{
			// Moves only when the source exists, so a missing database is silently skipped.
			if (File.Exists(Constants.sApplicationData + @"\" + s + ".il"))
				File.Move(Constants.sApplicationData + @"\" + s + ".il",
					newLocation + @"\" + s + ".il");
		}

		public static bool Validate(string s)
		{
			// Same existence check as Exists.
			FileInfo fi = new FileInfo(Constants.sApplicationData + "\\" + s + ".il");
			return fi.Exists;
		}

		public static bool Exists(string s)
		{
			FileInfo fi = new FileInfo(Constants.sApplicationData + "\\" + s + ".il");
			return fi.Exists;
		}

		public static long GetLength(string s)
		{
			FileInfo fi = new FileInfo(Constants.sApplicationData + "\\" + s + ".il");
			// A missing file reports length 0 rather than throwing.
			if (fi.Exists)
				return fi.Length;
			return 0;
		}

		public void WriteDictText()
		{
		}

		public void WriteIndexText()
		{
		}

		public void OpenInfoWriter()
		{
		}

		public void CloseInfoWriter()
		{
		}

		public void WriteInfoEntry()
		{
		}

		ArrayList deletedFilesList;

		/// <summary>
		/// Creates or truncates DirPath\name.il and resets every header field so no values from an
		/// earlier database carry over.
		/// </summary>
		public void OpenDatabaseWriter(FileInfoDB Info, string s_IndexDirPath, string s_Name)
		{
			DirPath = s_IndexDirPath;
			fileName = s_Name;

			fsDB = new ClearFileBlock(DirPath + @"\" + FileName+".il",FileMode.Create);

			MagicNumber = magic;
			DbVersionNumber = Constants.DB_VERSION;
			CreatorVersion = Constants.VersionBuild;
			dbFlags = 0;

			infoEntryCount = 0;
			indexableFileCount = 0;
			indexedFileCount = 0;
			indexTermCount = 0;
			IndexTextOffset = 0;
			IndexTextLength = 0;
			HashTableOffset = 0;
			HashTableCount = 0;
			OvflTableOffset = 0;
			OvflTableCount = 0;
			fileInfoOffset = 0;
			fileInfoLength = 0;
			fileGrepOffset = 0;
			fileGrepLength = 0;		
			fileDatesOffset = 0;
			fileDatesLength = 0;
			fileValidOffset = 0;
			fileValidLength = 0;
			numUsedOffset = 0;
			numUsedLength = 0;


			// The header is 4+4+16+8 bytes plus twenty 8-byte fields, which is 192 = 0xC0 bytes
			// when a creator string is written, so index text starts right after it.
			IndexTextOffset = 0xC0;
			
			// Reserves the header and leaves the stream at 0xC0. The flags below are set after
			// this write, so they only reach the file when CloseDatabaseWriter rewrites the
			// header.
			WriteDatabaseDescriptor(Info);

			ActiveEntries = 0;

			EncodedIndex = true;	// version 0.6 alpha must always write index in encoded format
			MailInfo = true;
		}

		/// <summary>
		/// Must come last: it seeks to 0 and rewrites the header with the offsets and counts
		/// gathered by the earlier steps.
		/// </summary>
		public void CloseDatabaseWriter(FileInfoDB Info)
		{
			WriteDatabaseDescriptor(Info);

			fsDB.Close();
		}

		/// <summary>
		/// Little-endian: the lowest byte goes first, so 0x0102 is written as 02 01 followed by six
		/// zero bytes.
		/// </summary>
		void WriteLong(long i)
		{
			byte[] b = new byte[8];
			b[0] = (byte)(0xff & (i >> (8*0)));
			b[1] = (byte)(0xff & (i >> (8*1)));
			b[2] = (byte)(0xff & (i >> (8*2)));
			b[3] = (byte)(0xff & (i >> (8*3)));
			b[4] = (byte)(0xff & (i >> (8*4)));
			b[5] = (byte)(0xff & (i >> (8*5)));
			b[6] = (byte)(0xff & (i >> (8*6)));
			b[7] = (byte)(0xff & (i >> (8*7)));
			fsDB.Write(b,0,8);
		}

		void WriteULong(ulong i)
		{
			byte[] b = new byte[8];
			b[0] = (byte)(0xff & (i >> (8*0)));
			b[1] = (byte)(0xff & (i >> (8*1)));
			b[2] = (byte)(0xff & (i >> (8*2)));
			b[3] = (byte)(0xff & (i >> (8*3)));
			b[4] = (byte)(0xff & (i >> (8*4)));
			b[5] = (byte)(0xff & (i >> (8*5)));
			b[6] = (byte)(0xff & (i >> (8*6)));
			b[7] = (byte)(0xff & (i >> (8*7)));
			fsDB.Write(b,0,8);
		}

		/// <summary>
		/// Four-byte little-endian form of WriteLong, used for the header's first two fields and
		/// the info offset table.
		/// </summary>
		void WriteInteger(int i)
		{
			byte[] b = new byte[4];
			b[0] = (byte)(0xff & (i >> (8*0)));
			b[1] = (byte)(0xff & (i >> (8*1)));
			b[2] = (byte)(0xff & (i >> (8*2)));
			b[3] = (byte)(0xff & (i >> (8*3)));
			fsDB.Write(b,0,4);
		}

		/// <summary>
		/// Fixed 16-byte field with room for at most 16 characters; bytes after the string are
		/// zeroed, so ReadString16 finds the end at the first zero.
		/// </summary>
		void WriteString16(string s)
		{
			byte[] buff = new byte[16];
			
			StandardFonts.GetWinBytes(s,0,s.Length,buff,0);
			for (int i = s.Length; i < 16; i++)
				buff[i] = 0;
			fsDB.Write(buff,0,16);			
		}

		void WriteByte(byte b)
		{
			fsDB.WriteByte(b);
		}

		public void Write(byte[] buff, int off, int len)
		{
			fsDB.Write(buff,off,len);
		}

		void Write(byte[] buff)
		{
			Write(buff,0,buff.Length);
		}

		/// <summary>
		/// The trailing newline is the terminator that ReadLineDb, GetText and the index readers
		/// stop at.
		/// </summary>
		public void WriteLine(string s)
		{
			byte[] buff = StandardFonts.GetWinBytes(s + "\n");
			Write(buff,0,buff.Length);
		}

		public void Flush()
		{
			fsDB.Flush();
		}

		public int ReadByte()
		{
			return fsDB.ReadByte();
		}

		public int Read(byte[] buff, int off, int len)
		{
			return fsDB.Read(buff,off,len);
		}

		/// <summary>
		/// Inverse of WriteLong. The count returned by Read is ignored, so bytes not delivered stay
		/// zero.
		/// </summary>
		public long ReadLong()
		{
			byte[] buff = new byte[8];
			fsDB.Read(buff,0,8);
			long l;
			l = (  ((long)buff[7]) << (8*7))
				+ (((long)buff[6]) << (8*6))
				+ (((long)buff[5]) << (8*5))
				+ (((long)buff[4]) << (8*4))
				+ (((long)buff[3]) << (8*3))
				+ (((long)buff[2]) << (8*2))
				+ (((long)buff[1]) << (8*1))
				+ (((long)buff[0]) << (8*0))
				; 
			return l;
		}

		public ulong ReadULong()
		{
			byte[] buff = new byte[8];
			fsDB.Read(buff,0,8);
			ulong l;
			l = (  ((ulong)buff[7]) << (8*7))
				+ (((ulong)buff[6]) << (8*6))
				+ (((ulong)buff[5]) << (8*5))
				+ (((ulong)buff[4]) << (8*4))
				+ (((ulong)buff[3]) << (8*3))
				+ (((ulong)buff[2]) << (8*2))
				+ (((ulong)buff[1]) << (8*1))
				+ (((ulong)buff[0]) << (8*0))
				; 
			return l;
		}


		public int ReadInteger()
		{
			byte[] buff = new byte[4];
			fsDB.Read(buff,0,4);
			int i;
			i = (  ((int)buff[3]) << (8*3))
				+ (((int)buff[2]) << (8*2))
				+ (((int)buff[1]) << (8*1))
				+ (((int)buff[0]) << (8*0))
				; 
			return i;
		}

		/// <summary>
		/// Stops at the first zero byte; a field with 16 non-zero bytes yields all 16 characters.
		/// </summary>
		string ReadString16()
		{
			byte[] buff = new byte[16];
			fsDB.Read(buff,0,16);
			int len;
			for (len = 0; len < 16; len++)
				if (buff[len]==0) break;
			return StandardFonts.GetWinString(buff,0,len);
		}
		
		/// <summary>
		/// The indexed-file count is taken from Info rather than from indexedFileCount:
		/// TrueIndexedTotalCount when non-zero, else IndexedTotalCount, and 0 when Info is null.
		/// Version 0 headers carry no creator string and are 16 bytes shorter.
		/// </summary>
		void WriteDatabaseDescriptor(FileInfoDB Info)
		{
			fsDB.Seek(0,SeekOrigin.Begin);
			WriteInteger(MagicNumber);
			WriteInteger(DbVersionNumber);
			if (DbVersionNumber > 0)
				WriteString16(CreatorVersion);
			WriteULong(DbFlags);
			WriteLong(infoEntryCount);
			WriteLong(indexableFileCount);
			if (Info==null)
				WriteLong(0);
			else if (Info.TrueIndexedTotalCount!=0)
				WriteLong(Info.TrueIndexedTotalCount);
			else
				WriteLong(Info.IndexedTotalCount);
			WriteLong(IndexTermCount);
			WriteLong(IndexTextOffset);
			WriteLong(IndexTextLength);
			WriteLong(HashTableOffset);
			WriteLong(HashTableCount);
			WriteLong(OvflTableOffset);
			WriteLong(OvflTableCount);
			WriteLong(FileInfoOffset);
			WriteLong(FileInfoLength);
			WriteLong(FileGrepOffset);
			WriteLong(FileGrepLength);
			WriteLong(FileDatesOffset);
			WriteLong(FileDatesLength);
			WriteLong(FileValidOffset);
			WriteLong(FileValidLength);
			WriteLong(NumUsedOffset);
			WriteLong(NumUsedLength);
		}

		/// <summary>
		/// Mirror of WriteDatabaseDescriptor; the int counts are read as 8-byte values and
		/// narrowed. A version-0 file has no creator field, and its creator is reported as "0.6
		/// alpha".
		/// </summary>
		void ReadDatabaseDescriptor()
		{
			fsDB.Seek(0,SeekOrigin.Begin);
			MagicNumber = ReadInteger();
			DbVersionNumber = ReadInteger();
			if (DbVersionNumber > 0)
				CreatorVersion = ReadString16();
			else
				CreatorVersion = "0.6 alpha";
			dbFlags = ReadULong();

			infoEntryCount = ReadLong();
			indexableFileCount = (int)ReadLong();
			indexedFileCount = (int)ReadLong();
			indexTermCount = ReadLong();
			IndexTextOffset = ReadLong();
			IndexTextLength = ReadLong();
			HashTableOffset = ReadLong();
			HashTableCount = ReadLong();
			OvflTableOffset = ReadLong();
			OvflTableCount = ReadLong();
			fileInfoOffset = ReadLong();
			fileInfoLength = ReadLong();
			fileGrepOffset = ReadLong();
			fileGrepLength = (int)ReadLong();
			fileDatesOffset = ReadLong();
			fileDatesLength = ReadLong();
			fileValidOffset = ReadLong();
			fileValidLength = ReadLong();
			numUsedOffset = ReadLong();
			numUsedLength = ReadLong();
		}

		/// <summary>
		/// Reads single bytes until '\n', a zero byte or end of file. End of file returns null even
		/// when some bytes were already read. Reaching 4096 bytes without a terminator throws.
		/// </summary>
		public string ReadLineDb()
		{
			int bufferSize = 4096;
			int len;
			int c;
			byte[] buf;
			
			len = 0;
			buf = new byte[bufferSize];
			c = fsDB.ReadByte();

			while (c != '\n' && c != 0)
			{
				if (c < 0)
					return null;
				buf[len] = (byte)c;
				if (++len >= bufferSize)
					throw new Exception("database ReadLine too long");
				c = fsDB.ReadByte();
			}
			return StandardFonts.GetWinString(buf,0,len);
		}


		/// <summary>
		/// Format 0 buckets take 8 bytes and format 1 buckets 10; any other format falls back to 8.
		/// </summary>
		private int BytesPerEntry
		{
			get
			{
				if (HashFormat == 0) return 8;
				if (HashFormat == 1) return 10;
				return 8;
			}
		}
		/// <summary>
		/// Bucket layout, format 0: bytes 0-3 plus the low six bits of byte 4 hold a 38-bit index
		/// offset, bit 6 of byte 4 is the valid flag, and bit 7 of byte 4 with bytes 5-7 holds the
		/// overflow bucket number. Format 1 shifts this up one byte, giving a 46-bit offset.
		/// Example: overflow 3 is stored as byte 5 = 1 and bit 7 of byte 4 set.
		/// </summary>
		public long MHTGetOverflow(long bucket)
		{		
			long off = bucket * BytesPerEntry;
			long rval;
			if (HashFormat == 0)
			{
				rval = (vabDictHash[off+7]<<17) + (vabDictHash[off+6]<<9) + (vabDictHash[off+5]<<1) + ((vabDictHash[off+4] >> 7) & 1);
			}
			else if (HashFormat == 1)
			{
				rval = (vabDictHash[off+9]<<25) + (vabDictHash[off+8]<<17) + (vabDictHash[off+7]<<9) + (vabDictHash[off+6]<<1) + ((vabDictHash[off+5] >> 7) & 1);
			}
			else
				rval = 0;
			return rval;
		}

		/// <summary>
		/// Reads only bit 6 of the flag byte (byte 4 or byte 5 by format), so 0 means the bucket
		/// was never filled.
		/// </summary>
		public int MHTGetValid(long bucket)
		{
			long off = bucket * BytesPerEntry;
			int rval;

			if (HashFormat == 0)
			{
				rval = (vabDictHash[off+4] >> 6) & 1; 
			}
			else if (HashFormat == 1)
			{
				rval = (vabDictHash[off+5] >> 6) & 1; 
			}
			else
				rval = 0;
			return rval;
		}
		
		/// <summary>
		/// Only the low 38 (format 0) or 46 (format 1) bits of v are kept. Bit 7 of the flag byte,
		/// the low overflow bit, is preserved, and the valid bit is forced on.
		/// </summary>
		public void MHTSetIndexOffset(long bucket, long v)
		{
			long off = bucket * BytesPerEntry;

			if (HashFormat == 0)
			{
				vabDictHash[off+4] = (byte)(((v>>32) & 63L) | (long)(byte)(vabDictHash[off+4] & 128) | 64L); // always valid
				vabDictHash[off+3] = (byte)((v>>24) & 0xff);
				vabDictHash[off+2] = (byte)((v>>16) & 0xff);
				vabDictHash[off+1] = (byte)((v>>8) & 0xff);
				vabDictHash[off] = (byte)(v & 0xff);
			}
			else if (HashFormat == 1)
			{
				vabDictHash[off+5] = (byte)(((v>>40) & 63L) | (long)(byte)(vabDictHash[off+5] & 128) | 64L);
				vabDictHash[off+4] = (byte)((v>>32) & 0xff);
				vabDictHash[off+3] = (byte)((v>>24) & 0xff);
				vabDictHash[off+2] = (byte)((v>>16) & 0xff);
				vabDictHash[off+1] = (byte)((v>>8) & 0xff);
				vabDictHash[off] = (byte)(v & 0xff);
			}
		}
		
		/// <summary>
		/// The overflow number's lowest bit goes into bit 7 of the flag byte. The low seven bits
		/// there, holding offset bits and the valid flag, are kept.
		/// </summary>
		public void MHTSetOverflow(long bucket, long v)
		{
			long off = bucket * BytesPerEntry;
			
			if (HashFormat == 0)
			{
				vabDictHash[off+7] = (byte)((v>>17) & 0xff);
				vabDictHash[off+6] = (byte)((v>>9) & 0xff);
				vabDictHash[off+5] = (byte)((v>>1) & 0xff);
				vabDictHash[off+4] = (byte)(((v<<7) & 128) | (vabDictHash[off+4] & 127));
			}
			else if (HashFormat == 1)
			{
				vabDictHash[off+9] = (byte)((v>>25) & 0xff);
				vabDictHash[off+8] = (byte)((v>>17) & 0xff);
				vabDictHash[off+7] = (byte)((v>>9) & 0xff);
				vabDictHash[off+6] = (byte)((v>>1) & 0xff);
				vabDictHash[off+5] = (byte)(((v<<7) & 128) | (vabDictHash[off+5] & 127));
			}
		}
	
		/// <summary>
		/// Must run before any WriteHashEntry, because setting HashFormat changes BytesPerEntry and
		/// so every bucket position. Overflow buckets are numbered from iSize upward in the same
		/// array, after the primary buckets. Tables of at least HASH_FORMAT_0_LIMIT buckets use the
		/// wider format 1 entries.
		/// </summary>
		public void StartHashWriter(long i_Count)
		{
			bOpened = false;
			lXoff = 0;
			iOvfl = 0;
			iCount = i_Count;
			iSize = HashPrimes.PrimeLookup(iCount);
			iOvfl = iSize;
			bOpened = true;
			// dynamic storage format
			if (iSize >= Constants.HASH_FORMAT_0_LIMIT)
				HashFormat = 1;
			else 
				HashFormat = 0;
			
			vabDictHash = new ClearFileVBA(fsDB,Constants.HASH_RESIDENT_MB);
			// Bucket i sits at HashTableOffset + i * BytesPerEntry, which is where
			// GetHashEntryPtrs reads it back.
			HashTableOffset = vabDictHash.VbaBase;
		}

		public void OpenIndexTextWriter()
		{
		}

		public void CloseIndexTextWriter()
		{
			// Must be called while the stream still sits at the end of the index text; the section
			// is taken to end at the current position.
			IndexTextLength = fsDB.Position - IndexTextOffset;
		}

		/// <summary>
		/// Collects the numbers of entries whose source file no longer exists; CopyInfo calls it.
		/// </summary>
		void DeleteTxt2File(int i)
		{
			deletedFilesList.Add(i);
		}

		public void CloseHashWriter(GUI.FHStatusBarUpdateEventHandler usb)
		{
			// cover hash as overflow hash table
			OvflTableOffset = HashTableOffset + HashTableCount;
			// iOvfl has counted past the primary buckets, and GenerateHash sets HashTableCount to
			// iSize, so this is the number of overflow buckets handed out.
			OvflTableCount = iOvfl - HashTableCount;  

			vabDictHash.Close(usb);
			vabDictHash = null;
		}

		/// <summary>
		/// sText ends with '\n', which is stripped before hashing. The string format passes 2 to
		/// GetHash; GetText likewise skips two bytes before reading a term in that format.
		/// </summary>
		public void WriteHashEntry(string sText, int IndexLength)
		{
			long lHash, lHashStart, lX;
			string s = sText.Substring(0,sText.Length-1);

			if (EncodedIndex)
				lHash = HashEntry.GetHash(s, 0, iSize);
			else
				lHash = HashEntry.GetHash(s, 2, iSize);

            lHashStart = lHash;

            // A bucket with its valid bit clear takes the entry directly. Otherwise a new overflow
            // bucket is taken from iOvfl and linked from the primary bucket or from the last
            // bucket of its chain. An overflow number of 0 ends a chain, which cannot collide with
            // a real link because overflow buckets start at iSize.
            if (MHTGetValid(lHashStart) == 0)
            {  // It's an invalid bucket, so just use it
                lX = lHashStart;
            }
            else if (MHTGetOverflow(lHashStart) == 0)
            {
                // append bucket to end of our collision bucket section
                lX = iOvfl;
                // Example: with iSize 101, the first collision gets bucket 101 and iOvfl becomes
                // 102.
                iOvfl = iOvfl + 1; // bump to next available section
                MHTSetOverflow(lHashStart, lX);
            }
            else 
            {
                // find the end of the overflow chain
                lHash = MHTGetOverflow(lHashStart);
				while (MHTGetOverflow(lHash) != 0) 
				{
					lHash = MHTGetOverflow(lHash);
				}
 
                // append bucket to end of our collision bucket section
                lX = iOvfl;
                iOvfl = iOvfl + 1; // bump to next available collision bucket
                MHTSetOverflow(lHash, lX);

			}

		// MHTSetIndexOffset leaves the low overflow bit untouched, so the explicit reset to 0 is
		// needed to end the chain at this bucket.
		MHTSetIndexOffset(lX, lXoff);
		MHTSetOverflow(lX, 0);
		// Each entry's offset is the sum of the byte lengths of all earlier entries, relative to
		// IndexTextOffset.
		lXoff += IndexLength; // bump to next available table bucket	
		
		ActiveEntries++;
		}

		string[] spacer = {" "};

		/// <summary>
		/// Walks the term records from rd and stores one hash entry per term with the byte length
		/// of the whole record. In the encoded format a record is the term line plus the bytes
		/// through a 255 byte. In the string format it is the term line plus following lines
		/// starting with 'R' or 'r'. Offsets only line up with the index text if rd yields exactly
		/// the bytes written there.
		/// </summary>
		public void GenerateHash(DatabaseReader rd, GUI.FHStatusBarUpdateEventHandler usb)
		{
			byte[] wbuff = new byte[8192];
			string sLine;
			string sOut;
			int wbuffLen;
			long il;
		    long pil;
			long j;
			int pct;

			GUI.FHStatusBarInfo info = new GUI.FHStatusBarInfo();

			StartHashWriter(IndexTermCount);
			// The search side hashes over HashTableCount, so it must equal the primary bucket
			// count used while writing.
			HashTableCount = iSize;

			il = IndexTermCount;
			// Progress advances one percent every pil + 1 terms; with 1000 terms, pil is 10 and
			// pct rises every 11 terms.
			pil = il / 100;
			j = 0;
			pct = 0;


			if (usb != null)
			{
				info.Mode = GUI.FHStatusBarMode.Progress;
				info.ProgressMessage = "Building lookup table";
				info.BatchTotal = 100;
				info.BatchProgress = pct;
				usb(this,info);
			}

			sLine = rd.ReadLine();

			while (sLine != null)
			{
				if (Constants.CancelBuild)
				{
					// A cancel returns immediately, without the final 100% status update.
					return;
				}
				
				sOut = sLine + "\n";
				StandardFonts.GetWinBytes(sOut,0,sOut.Length,wbuff,0);
				// Record lengths count characters as bytes.
				wbuffLen = sOut.Length;
				if (EncodedIndex)
				{
					wbuffLen += rd.SkipPast(255);
					sLine = rd.ReadLine();
				}
				else
				{
					sLine = rd.ReadLine();
					while (sLine != null && (sLine[0] == 'R' || sLine[0] == 'r'))
					{
						sLine += "\n";
						StandardFonts.GetWinBytes(sLine,0,sLine.Length,wbuff,0);
						wbuffLen += sLine.Length;
						sLine = rd.ReadLine();
					}
				}
				WriteHashEntry(sOut, wbuffLen);
				j++;
				if (j > pil)
				{
					j = 0;
					pct++;
					if (usb != null)
					{
						info.BatchProgress = pct;
						usb(this,info);
					}
				}

			}
			
			pct = 100;
			if (usb != null)
			{
				info.BatchProgress = pct;
				usb(this,info);
			}
		}

		/// <summary>
		/// Appends the info section at the current end of the file. Positive entry numbers 1..iLast
		/// come first, then negative ones from -1 down to iLastN. Only entries whose source still
		/// exists are written, one line each. The section ends with a line for an empty entry
		/// numbered 0, a table of iLast 4-byte line offsets relative to the section start, the
		/// offset of that final line, and iLast. The grep, dates, valid and used sections follow in
		/// that order.
		/// </summary>
		public void CopyInfo(FileInfoDB inf, Efs efs)
		{
			string s;
			int cb;
			int[] addr;
			byte[] wbuff = new byte[8192];
			
			fileInfoOffset = fsDB.Length;
			fsDB.Position = fsDB.Length;

			totalFilenameBytes = 0;

			cb = 0; // total number of chars written
			addr = new int[inf.iLast+1];
			InfoEntry ie=null;

			// positive entries first, then the negative ones down to iLastN
			int i = 1;
			// With iLast below 1 the positive pass is skipped; the negative pass runs only while i
			// is at least iLastN, so an iLastN of 0 or more writes no negatives.
			if (i > inf.iLast) i = -1;
			while (i > 0 || i >= inf.iLastN)
			{
				if (inf.Contains(i))
				{
					ie = inf.Get(i);
					totalFilenameBytes = totalFilenameBytes + ie.FilenameLength;
					if (ie.bSrcExists)
					{
						s = ie.ToString();
						if (ie.bSupportedContent) indexableFileCount++;
						if (ie.bIndexed) indexedFileCount++;
					}
					else
					{
						s = null;
						DeleteTxt2File(ie.iNum);
					}
				}
				else
				{
					s = null;
				}
				if (s != null)
				{
					ie.lInfoFilePos = fsDB.Position;
					int len = StandardFonts.GetWinBytes(s+"\n",0,s.Length+1,wbuff,0);
					fsDB.Write(wbuff, 0, len);
					// Negative entries are written but get no slot in the offset table and are not
					// counted in infoEntryCount.
					if (i > 0) 
					{
						addr[i] = cb;
						infoEntryCount++;
					}
					cb += len;
				}

				if (i > 0)
					i = (i < inf.iLast) ? i + 1 : -1;
				else
					i--;
			}

			ie = new InfoEntry();
			ie.iNum = 0;
			
			s = ie.ToString();
			StandardFonts.GetWinBytes(s+"\n",0,s.Length+1,wbuff,0);
			int end = cb;
			fsDB.Write(wbuff,0,s.Length+1);
			cb += s.Length + 1;


			for (i = 1; i < addr.Length; i++)
			{
				WriteInteger(addr[i]);
				cb += 4;
			}
			// Trailer layout checked by OpenDb: with iLast 3 the offset table starts 3*4 + 8 = 20
			// bytes before the section's end.
			WriteInteger(end);
			cb += 4;
			WriteInteger(inf.iLast);
			cb += 4;

			fileInfoLength = cb;

			CopyGrepString(inf);
			CopyFileDates(inf);
			CopyFileValid(inf);
			CopyNumUsed(inf, efs);
			return;
		}

		/// <summary>
		/// Builds one string of entries that have no sMailID, each as name '&lt;' number '&gt;'
		/// after a leading '&gt;', for example "&gt;a.pdf&lt;1&gt;b.txt&lt;2&gt;", so each name
		/// sits between '&gt;' and '&lt;'.
		/// </summary>
		void CopyGrepString(FileInfoDB inf)
		{
			fileGrepOffset = FileInfoOffset + FileInfoLength;
			Position = fileGrepOffset;
			
			WriteByte(Convert.ToByte('>'));
			
			int cLen = 1;
			InfoEntry ie;
			for (int i = 1; i <= inf.iLast; i++)
			{
				ie = inf.Get(i);
				if (ie != null && ie.sMailID == null)
				{
					byte[] bf = StandardFonts.GetWinBytes(ie.Filename);
					Write(bf);
					cLen += bf.Length;
					WriteByte(Convert.ToByte('<'));
					cLen += 1;
					byte[] np = StandardFonts.GetWinBytes(ie.iNum.ToString());
					Write(np);
					cLen += np.Length;
					WriteByte(Convert.ToByte('>'));
					cLen += 1;
				}
			}			
			fileGrepLength = cLen;
		}


		/// <summary>
		/// Writes one 12-byte record (8-byte ticks, 4-byte number) for each number 1..iLast in the
		/// order Array.Sort gives ModifiedFilenumAssoc. Numbers with no entry get DateTime.MinValue
		/// and 0. With iLast 5 the section is 60 bytes.
		/// </summary>
		void CopyFileDates(FileInfoDB inf)
		{
			InfoEntry ie;
			
			ModifiedFilenumAssoc mfa;
			ModifiedFilenumAssoc[] mfaa = new ModifiedFilenumAssoc[inf.iLast];
			
			fileDatesOffset = FileGrepOffset + FileGrepLength;
			Position = fileDatesOffset;
			
			for (int i = 1; i <= inf.iLast; i++)
			{
				ie = inf.Get(i);
				if (ie == null)
				{
					mfa = new ModifiedFilenumAssoc(DateTime.MinValue,0);
				}
				else
				{			
					mfa = new ModifiedFilenumAssoc(ie.dtWhen, ie.iNum);
				}
				mfaa[i-1] = mfa;
			}

			Array.Sort(mfaa);

			for (int i = 0; i < mfaa.Length; i++)
			{
				mfa=mfaa[i];
				WriteLong(mfa.Modified.Ticks);
				WriteInteger(mfa.Filenum);
			}
		
			fileDatesLength = mfaa.Length * 8 + mfaa.Length*4;
		}

		/// <summary>
		/// Bitmap of entries whose source exists: entry n is bit (n &amp; 7) of byte (n &gt;&gt;
		/// 3), so entry 10 is bit 2 of byte 1 and bit 0 of byte 0 stays unused. No seek is done,
		/// because the stream already sits where CopyFileDates stopped, which is fileValidOffset.
		/// </summary>
		void CopyFileValid(FileInfoDB inf)
		{
			int ESet, EBit;
			InfoEntry ie;
			bool b;

			VirtualByteArray ids = new VirtualByteArray();
			ids[0] = 0;
			
			fileValidOffset = FileDatesOffset + FileDatesLength;
			
			for (int iEntry = 1; iEntry <= inf.iLast; iEntry++)
			{
				ESet = iEntry >> 3;
				EBit = iEntry & 0x7;
				ie = inf.Get(iEntry);
				if (ie == null)
					b=false;
				else 
					b = ie.bSrcExists;

				// A byte is cleared when its first bit comes up, before any bit is set in it.
				if (EBit == 0) ids[ESet] = 0;
				if (b) ids[ESet] |= (byte)(1<<EBit);
			}

			// Each stored byte is XORed with the low eight bits of its own index.
			for (int i = 0; i < ids.Length; i++)
				WriteByte((byte)(ids[i]^i));

			fileValidLength = ids.Length;
		}

		/// <summary>
		/// Same bitmap layout and XOR as CopyFileValid, but a bit is set when the entry exists in
		/// inf or its number is allocated in efs. Numbers above iLast up to efs.LastFile are marked
		/// by allocation alone.
		/// </summary>
		void CopyNumUsed(FileInfoDB inf, Efs efs)
		{
			int ESet, EBit;
			InfoEntry ie;
			EfsFileInfo fileinfo;
			bool b;

			VirtualByteArray ids = new VirtualByteArray();
			ids[0] = 0;
			
			numUsedOffset = FileValidOffset + FileValidLength;
			
			for (int iEntry = 1; iEntry <= inf.iLast; iEntry++)
			{
				ESet = iEntry >> 3;
				EBit = iEntry & 0x7;
				ie = inf.Get(iEntry);
				fileinfo = new EfsFileInfo(efs, iEntry);
				if (ie == null && !fileinfo.Allocated)
					b=false;
				else 
					b = true;

				if (EBit == 0) ids[ESet] = 0;
				if (b) ids[ESet] |= (byte)(1<<EBit);
			}
			{
				for (int iEntry = inf.iLast+1; iEntry <= efs.LastFile; iEntry++)
				{
					ESet = iEntry >> 3;
					EBit = iEntry & 0x7;
					fileinfo = new EfsFileInfo(efs, iEntry);
					if (fileinfo.Allocated)
						b=true;
					else 
						b = false;

					if (EBit == 0) ids[ESet] = 0;
					if (b) ids[ESet] |= (byte)(1<<EBit);
				}
			}
			for (int i = 0; i < ids.Length; i++)
				WriteByte((byte)(ids[i]^i));

			numUsedLength = ids.Length;
		}

		/// <summary>
		/// Reference-counted: only the first call opens the file from the application data folder
		/// and reads the header; later calls just report the creator version. On a version mismatch
		/// it returns false after the count was raised and the stream opened.
		/// </summary>
		public bool OpenDb(out string sCreatorVersion)
		{
			OpenCount++;

			if (OpenCount > 1)
			{
				sCreatorVersion = CreatorVersion;
				return true;
			}

			fsDB = new ClearFileBlock(Constants.sApplicationData + @"\" + FileName+".il",FileMode.Open);

			ReadDatabaseDescriptor();

			sCreatorVersion = CreatorVersion;
			if (DbVersionNumber != Constants.DB_VERSION) return false;

			hhIndex = new Hashtable();

			// The last four bytes of the info section hold the entry count; the offset table sits
			// before it and the final-line offset.
			if (FileInfoOffset > 0)
			{
				fsDB.Seek(FileInfoOffset + FileInfoLength - 4, SeekOrigin.Begin);
				infoCount = ReadInteger();
				InfoTableOffset = FileInfoOffset + FileInfoLength - (InfoCount*4) - 8;
			}

			return true;
		}

		/// <summary>
		/// Reads bucket i straight from the file with the same layout the writer's MHT methods use.
		/// </summary>
		public HashEntryPtrs GetHashEntryPtrs(long i)
		{
			HashEntryPtrs p = new HashEntryPtrs();
			byte[] m = new byte[BytesPerEntry];

			long offset = BytesPerEntry * i + HashTableOffset;
			fsDB.Seek(offset,SeekOrigin.Begin);
			fsDB.Read(m,0,BytesPerEntry);

			if (HashFormat == 0)
			{
				p.lIndexOffset = ((long)m[4]<<32) + ((long)m[3]<<24) + (m[2]<<16) + (m[1]<<8) + m[0];
				p.iOvflOffset = (m[7]<<17) + (m[6]<<9) + (m[5]<<1) + ((m[4] >> 7) & 1);
				// For format 0, the valid flag is bit 38 (bit 6 of m[4]). Masking to 38 bits
				// removes it and the low overflow bit from the offset.
				p.iValid = (int)(((p.lIndexOffset >> 38)) & 1);
				p.lIndexOffset &= 0x3fffffffff;
			}
			else if (HashFormat == 1)
			{
				p.lIndexOffset = ((long)m[5]<<40) + ((long)m[4]<<32) + ((long)m[3]<<24) + (m[2]<<16) + (m[1]<<8) + m[0];
				p.iOvflOffset = (m[9]<<25) + (m[8]<<17) + (m[7]<<9) + (m[6]<<1) + ((m[5] >> 7) & 1);
				p.iValid = (int)(((p.lIndexOffset >> 46)) & 1);
				p.lIndexOffset &= 0x3fffffffffff;
			}
			
			return p;
		}
		
		/// <summary>
		/// Skips the term line through its newline, counting l bytes, then counts bytes up to and
		/// including the first 0xff. It returns that run of packed postings with the 0xff at its
		/// end. For the term "cat", l is 4.
		/// </summary>
		public byte[] GetIndexHex(HashEntryPtrs p)
		{
			fsDB.Seek(IndexTextOffset + p.lIndexOffset,SeekOrigin.Begin);
			int c;
			int l=0;
			
			c = fsDB.ReadByte();
			l++;
			while (c >= 0 && c != 0xa)
			{
				c = fsDB.ReadByte();
				l++;
			}

			c = fsDB.ReadByte();
			int i = 1;
			while (c >= 0 && c != 0xff)
			{
				c = fsDB.ReadByte();
				i++;
			}
			
			byte[] b = new byte[i];
			fsDB.Seek(IndexTextOffset + p.lIndexOffset + l,SeekOrigin.Begin);
			fsDB.Read(b,0,i);

			return b;
		}

		/// <summary>
		/// After the term line it consumes consecutive lines beginning with 'r' or 'R'. i then
		/// counts one extra byte, the first byte of the following line, and the decrement drops it.
		/// With no such lines the result is empty.
		/// </summary>
		public string GetIndexString(HashEntryPtrs p)
		{
			fsDB.Seek(IndexTextOffset + p.lIndexOffset,SeekOrigin.Begin);
			int c;
			int l=0;

			c = fsDB.ReadByte();
			l++;
			while (c >= 0 && c != 0xa)
			{
				c = fsDB.ReadByte();
				l++;
			}

			c = fsDB.ReadByte();
			int i = 1;
			while (c >= 0 && (c == 'r' || c== 'R'))
			{
				c = fsDB.ReadByte();
				i++;
				while (c >= 0 && c != 0xa)
				{
					c = fsDB.ReadByte();
					i++;
				}
				c = fsDB.ReadByte();
				i++;
			}
			i--;
			
			byte[] b = new byte[i];
			fsDB.Seek(IndexTextOffset + p.lIndexOffset + l,SeekOrigin.Begin);
			fsDB.Read(b,0,i);

			return StandardFonts.GetWinString(b,0,b.Length);
		}

		/// <summary>
		/// The string format skips two bytes before the term, matching the seed of 2 used when
		/// hashing it.
		/// </summary>
		public string GetText(HashEntryPtrs p)
		{
			if (EncodedIndex)
				fsDB.Seek(IndexTextOffset + p.lIndexOffset,SeekOrigin.Begin);
			else
				fsDB.Seek(IndexTextOffset + p.lIndexOffset + 2,SeekOrigin.Begin);
			return ReadLineDb();
		}

		HashEntry search_hash(string Text, Evbedex.GUI.MainForm G)
		{
			HashEntryPtrs p;
			HashEntry he;
			string sBucketText;
			long q;
			
			// Starts at the primary bucket and follows overflow links until the text matches or a
			// bucket with overflow 0 is reached. An invalid primary bucket ends the search at
			// once.
			q = HashEntry.GetHash(Text,0,HashTableCount);

			p = GetHashEntryPtrs(q);
			sBucketText = "";
			bool found = false;

			// while this is not a valid bucket && not the last overflow bucket
			bool bLoopTerm = (p.iValid == 0);
			while (!bLoopTerm)
			{
				sBucketText = GetText(p);
				if (sBucketText == Text)
				{
					bLoopTerm = true;
					found = true;
				}
				else if (p.iOvflOffset == 0)
				{
					bLoopTerm = true;
				}
				else
				{
					p = GetHashEntryPtrs(p.iOvflOffset);
				}
			}			
			
			he = new HashEntry();
			if (found)
			{
				he.p = p;
				he.sText = sBucketText;
				if (EncodedIndex)
					he.bIndex = GetIndexHex(p);
				else
					he.sIndex = GetIndexString(p);
			}
			else
			{
				// A miss is reported through iValid 0, which LookupDb checks.
				he.p = new HashEntryPtrs();
				he.p.iValid = 0;
			}
			
			return he;
		}

		/// <summary>
		/// Parses the text postings. Braces "{" and "};" with surrounding whitespace are removed,
		/// then each line is split on runs of spaces into at most four parts: part 1 is the key and
		/// parts 2 and 3 feed IndexRecord. Lines with an empty first part and keys of "0" are
		/// skipped, and a duplicate key keeps the first record because the Add failure is
		/// swallowed.
		/// </summary>
		public Hashtable eval_hash(string Src)
		{
			Regex regexSpaces = new Regex(" +");
			Hashtable hh = new Hashtable();

			string s1 = Regex.Replace(Src,@"[ \t\n]*\{[ \t\n]*","");
			s1 = Regex.Replace(s1,@"[ \t\n]*\};[ \t\n]*","");
			string[] arr = Regex.Split(s1,@"\n");
			string[] arrSub;
			IndexRecord ir;
			foreach (string sf in arr)
			{
				arrSub = regexSpaces.Split(sf, 4);
				if (arrSub[0].Length > 0)
				{
					ir = new IndexRecord(Convert.ToInt32(arrSub[2]),Convert.ToInt32(arrSub[3]));
					if (arrSub[1] != "0")
					{
						try
						{
							hh.Add(arrSub[1],ir);
						}
						catch{}
					}
				}
			}

			return hh;
		}

		/// <summary>
		/// Decodes packed nibbles, high half of each byte first; digit holds a byte whose low
		/// nibble is still pending, else -1. Each record is decimal term digits (0-9), then either
		/// a nibble 0xA-0xE giving fileno = nibble - 9 with pageno 0, or 0xF followed by decimal
		/// fileno and pageno, each ended by a non-digit. Example: 12 A3 4B FF gives key 12 with
		/// (1,0) and key 46 with (2,0).
		/// </summary>
		public Hashtable eval_hash(byte[] buff)
		{
			Hashtable hh = new Hashtable();
			int off=0;
			int digit=-1;
			int i;
			
			if (digit < 0)
			{
				digit = buff[off++];
				i = (digit & 0xf0) >> 4;
			}
			else
			{
				i = digit & 0x0f;
				digit = -1;
			}
			int total = 0;
			// A 0xF at the start of a record ends the list, and so does running out of bytes.
			while (off < buff.Length && i != 0xf)
			{
				int term;
				IndexRecord ir;		
				term = 0;

				// decode term number
				while (i < 10)
				{
					term = term*10 + i;
					if (digit < 0)
					{
						digit = buff[off++];
						i = (digit & 0xf0) >> 4;
					}
					else
					{
						i = digit & 0x0f;
						digit = -1;
					}
				}

				int fileno;
				int pageno;

				// decode fileno;
				if (i < 0xf)
				{
					fileno = i - 9;
					pageno = 0;
					if (digit < 0)
					{
						digit = buff[off++];
						i = (digit & 0xf0) >> 4;
					}
					else
					{
						i = digit & 0x0f;
						digit = -1;
					}
				}
				else
				{
					if (digit < 0)
					{
						digit = buff[off++];
						i = (digit & 0xf0) >> 4;
					}
					else
					{
						i = digit & 0x0f;
						digit = -1;
					}

					fileno = 0;
					while (i < 10)
					{
						fileno = fileno*10 + i;
						if (digit < 0)
						{
							digit = buff[off++];
							i = (digit & 0xf0) >> 4;
						}
						else
						{
							i = digit & 0x0f;
							digit = -1;
						}
					}
					if (digit < 0)
					{
						digit = buff[off++];
						i = (digit & 0xf0) >> 4;
					}
					else
					{
						i = digit & 0x0f;
						digit = -1;
					}
					pageno = 0;
					while (i < 10)
					{
						pageno =  pageno*10 + i;
						if (digit < 0)
						{
							digit = buff[off++];
							i = (digit & 0xf0) >> 4;
						}
						else
						{
							i = digit & 0x0f;
							digit = -1;
						}
					}
					if (digit < 0)
					{
						digit = buff[off++];
						i = (digit & 0xf0) >> 4;
					}
					else
					{
						i = digit & 0x0f;
						digit = -1;
					}
				}
				// Term numbers are stored as gaps added to a running total, so stored 12 then 34
				// give 12 and 46.
				term = term+total;
				total = term;
				ir = new IndexRecord(fileno, pageno);
				if (term != 0)
					hh.Add(term.ToString(),ir);			
			}
			return hh;
		}
		
		/// <summary>
		/// Cache from looked-up text to its decoded table, created by OpenDb; only found terms are
		/// cached.
		/// </summary>
		Hashtable hhIndex;

		/// <summary>
		/// Repeat lookups return the same Hashtable instance from the cache. Misses return null and
		/// are searched in the file again every time.
		/// </summary>
		public Hashtable LookupDb(string Text, Evbedex.GUI.MainForm G)
		{
			if (hhIndex.ContainsKey(Text))
				return (Hashtable)hhIndex[Text];

			HashEntry he = search_hash(Text, G);
			if (he.p.iValid == 1)
			{
				Hashtable evalhash;
				if (EncodedIndex)
				{
					evalhash = eval_hash(he.bIndex);
				}
				else
				{
					evalhash = eval_hash(he.sIndex);
				}
				hhIndex.Add(Text,evalhash);
				return (Hashtable)hhIndex[Text];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// The stream is closed only when the count from OpenDb calls drops to zero.
		/// </summary>
		public void Close(Evbedex.DatabaseReader dbr)
		{
			OpenCount--;
			if (OpenCount == 0)
				fsDB.Close();
		}
	}
}
