/*
 * Represents one record of an index stream. A record is either a key line or a reference (file
 * number, score, offset) listed under the key before it, written as text lines in String format or
 * as packed decimal nibbles in Hex format. Fill reads the next record from a DatabaseReader,
 * switching between expecting a key and expecting references, and leaves the result in kind,
 * filenum, score and offset. GetBytes, Encode and Terminate write records out; in Hex they pack
 * two digits per byte and carry a half-filled byte between calls in residue. Decode reads Hex file
 * numbers as deltas that add up from the last key.
 */
using System;
using PdfTools;

namespace Evbedex
{
    public class IndexEntry : IComparable
    {
        /// <summary>
        /// Chooses the record layout; only Hex allocates bRec and uses the nibble codec.
        /// </summary>
        private Format format;

        /// <summary>
        /// Set by the constructor, Fill or Decode; Null means end of input or a decoded Hex
        /// terminator.
        /// </summary>
        private Kind kind;

        /// <summary>
        /// Last line read: a whole key line (with its two-character prefix in String format) or a
        /// String reference line.
        /// </summary>
        private string sRec;

        /// <summary>
        /// Hex record bytes filled by ReadHex, with blen the count filled; the buffer is fixed at
        /// 128 bytes.
        /// </summary>
        private byte[] bRec;
        private int blen;

        private int filenum;

        private long score;

        private long offset;

        /// <summary>
        /// Pending high nibble not yet written as a byte, or -1 when none; kept between Encode
        /// calls so consecutive references can share a byte.
        /// </summary>
        private int residue;

        // Reading tools for Hex encoding
        private Kind expect;
        /// <summary>
        /// Running file number for Hex decoding; reset to 0 whenever a key is read, so the first
        /// reference under a key carries its full number.
        /// </summary>
        private int prevFilenum;


        public enum Format
        {
            String,
            Hex
        }

        enum Kind
        {
            Null,
            Key,
            Ref
        }

        /// <summary>
        /// Starts expecting a key so the first Fill reads a key line; residue -1 means no pending
        /// nibble.
        /// </summary>
        public IndexEntry(Format f)
        {
            format = f;
            residue = -1;
            kind = Kind.Null;
            expect = Kind.Key;
            if (f == Format.Hex) bRec = new byte[128];
        }
        
		/// <summary>
		/// Builds a reference for writing; format stays String and expect stays Null, so Fill does
		/// nothing on this instance.
		/// </summary>
		public IndexEntry(int f, long s, long o)
        {
            kind = Kind.Ref;
            filenum = f;
            score = s;
            offset = o;
        }

        public int Filenum{ get{return filenum; } 
						    set{filenum = value; }
			}
        public long Score
        {
            get { return score; }
        }

        public long Offset
        {
            get { return offset; }
        }

        public int Residue
        {
            get { return residue; }
            set { residue = value; }
        }

        public Format Form
        {
            get { return format; }
            set{format = value;}
        }

        /// <summary>
        /// A key needs a line; otherwise String needs a line and Hex needs at least one byte, and
        /// Decode zeroes blen on a terminator.
        /// </summary>
        public bool Valid
        {
            get
            {
                if (kind == Kind.Key) return (sRec != null);
                if (format == Format.String) return (sRec != null);
                if (format == Format.Hex) return (blen > 0);
                return false;
            }
        }

        /// <summary>
        /// String keys drop the two-character prefix; Hex key lines are returned whole; references
        /// and Null entries give null.
        /// </summary>
        public string Key
        {
            get
            {
                if (kind == Kind.Key)
                {
                    if (format == Format.String) return sRec.Substring(2, sRec.Length - 2);
                    return sRec;
                }
                else if (kind == Kind.Ref)
                {
                    if (format == Format.Hex) return null;
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Advances by one record. When a key is expected, it reads a line and then expects
        /// references; in String format a line not starting with 'K' leaves kind unchanged. When a
        /// reference is expected, String lines starting with 'R' or 'r' are parsed, and a 'K' line
        /// starts the next key. In Hex a binary record is decoded; if it is a terminator, the next
        /// key line is read at once, so callers never see the terminator. A null line sets kind to
        /// Null.
        /// </summary>
        public void Fill(DatabaseReader dbr)
        {
            if (expect == Kind.Key)
            {
                // Kind = Key, Ref, Key, Ref, Key, Ref, Key, ...
                prevFilenum = 0;
                sRec = dbr.ReadLine();
                if (sRec == null)
                {
                    kind = Kind.Null;
                    return;
                }
                if (format == Format.String)
                {
                    if (sRec[0] == 'K')
                    {
                        expect = Kind.Ref;
                        kind = Kind.Key;
                        return;
                    }
                }
                else
                {
                    expect = Kind.Ref;
                    kind = Kind.Key;
                    return;
                }
            }
            else if (expect == Kind.Ref)
            {
                if (format == Format.String)
                {
                    sRec = dbr.ReadLine();
                    if (sRec == null)
                    {
                        kind = Kind.Null;
                        return;
                    }
                    if (sRec[0] == 'R' || sRec[0] == 'r')
                    {
                        long[] v = new long[3];
                        kind = Kind.Ref;
                        // v receives file number, score and offset in the order the assignments
                        // below take them.
                        IndexWriter.RStringToIdxRec(sRec, v);
                        filenum = (int)v[0];
                        score = v[1];
                        offset = v[2];
                        return;
                    }
                    if (sRec[0] == 'K')
                    {
                        expect = Kind.Ref;
                        kind = Kind.Key;
                        return;
                    }
                }
                else if (format == Format.Hex)
                {
                    // blen is the byte count Decode uses to recognise terminators.
                    blen = dbr.ReadHex(bRec, 0);
                    Decode();
                    // The key after a terminator is read as plain text, and prevFilenum is cleared
                    // so deltas restart.
                    if (kind == Kind.Null)
                    {
                        prevFilenum = 0;
                        sRec = dbr.ReadLine();
                        if (sRec == null)
                        {
                            kind = Kind.Null;
                            return;
                        }
                        expect = Kind.Ref;
                        if (format == Format.String)
                        {
                            if (sRec[0] == 'K')
                            {
                                kind = Kind.Key;
                                return;
                            }
                        }
                        else
                        {
                            kind = Kind.Key;
                            return;
                        }


                    }

                }
            }

        }


        /// <summary>
        /// Serialises the entry into buff from index 0 and returns the byte count, or 0 for a Null
        /// entry. Hex references go through Encode with no terminator and keep residue, so a
        /// trailing half byte waits for the next reference or for Terminate.
        /// </summary>
        public int GetBytes(byte[] buff)
        {
            int bytes;
            
			if (kind == Kind.Key)
            {
                if (format == Format.String)
                {
                    string s = "K " + Key + "\n";
                    bytes = StandardFonts.GetWinBytes(s, 0, s.Length, buff, 0);
                }
                else
                {
                    bytes = StandardFonts.GetWinBytes(Key, 0, Key.Length, buff, 0);
                }
                return bytes;
            }
            if (kind == Kind.Ref)
            {
                if (format == Format.String)
                {
                    string s;
                    s = "R " + Filenum + " " + Score + " " + Offset + "\n";
                    bytes = StandardFonts.GetWinBytes(s, 0, s.Length, buff, 0);
                    return bytes;
                }
                else
                {
                    bytes = Encode(buff, 0, false, true);
                    return bytes;
                }
            }
            return 0;
        }

  
        /// <summary>
        /// Picks the comparison from the other entry's kind: keys by string.CompareTo on Key,
        /// references by file number alone, anything else as equal.
        /// </summary>
        public int CompareTo(object o)
        {
            IndexEntry e = (IndexEntry)o;
            if (e.kind == Kind.Key) return Key.CompareTo(e.Key);
            if (e.kind == Kind.Ref) return filenum.CompareTo(e.filenum);
            return 0;
        }

        public bool IsKey
        {
            get { return kind == Kind.Key; }
        }

        public bool IsRef
        {
            get { return kind == Kind.Ref; }
        }

        /// <summary>
        /// Appends the decimal digits of i as 4-bit nibbles, high nibble first. A digit that
        /// arrives while a nibble is pending completes a byte; otherwise it becomes the pending
        /// nibble. For i = 305 with nothing pending: 3 waits, 0 writes 0x30, 5 is left in resout,
        /// and pos advances by one.
        /// </summary>
        private void Encode(long i, byte[] buff, int posin, out int posout, int resin, out int resout)
        {
            int pos = posin;
            int res = resin;
            string s = i.ToString();
            {
                int val;
                for (int j = 0; j < s.Length; j++)
                {
                    val = s[j] - '0';   // 0..9
                    if (res >= 0)
                    {
                        buff[pos] = (byte)(0xFF & ((res << 4) + val));
                        res = -1;
                        pos++;
                    }
                    else
                        res = val;
                }
            }
            posout = pos;
            resout = res;
        }

        /// <summary>
        /// Same packing for a single nibble, used for the marker values 10 to 15, which digits
        /// never take.
        /// </summary>
        private void EncodeSpecial(byte b, byte[] buff, int posin, out int posout, int resin, out int resout)
        {
            int pos = posin;
            int res = resin;
            if (res >= 0)
            {
                buff[pos] = (byte)(0xFF & ((res << 4) + b));
                res = -1;
                pos++;
            }
            else
                res = b;
            posout = pos;
            resout = res;
        }

        /// <summary>
        /// Writes one self-terminated reference, starting with no pending nibble.
        /// </summary>
        public int Encode(byte[] buff, int pos)
        {
            return Encode(buff, pos, true, false);
        }

        /// <summary>
        /// Writes the file number digits, then either one nibble score+9 or F, score digits, F,
        /// offset digits, F. With res false, any pending nibble is discarded first; with terminate,
        /// an extra F ends the record and a final F pads a half byte. Example: filenum 12, score 7,
        /// offset 40, terminate set, no residue gives 12 F7 F4 0F FF, five bytes. The return value
        /// counts whole bytes only; a pending nibble stays in residue.
        /// </summary>
        public int Encode(byte[] buff, int pos, bool terminate, bool res)
        {
            int start = pos;

            if (!res) residue = -1;

            Encode(filenum, buff, pos, out pos, residue, out residue);
            // Compact form: one nibble from 10 to 14 both ends the file number and carries the
            // score; score 2 writes 11, which Decode reads back as 11 - 9.
            if ((score > 0) && (score < 6) && (offset == 0))
            {
                EncodeSpecial((byte)(0xFF & (score + 9)), buff, pos, out pos, residue, out residue);
                if (terminate) EncodeSpecial(F, buff, pos, out pos, residue, out residue);
            }
            else
            {
                EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                Encode(score, buff, pos, out pos, residue, out residue);
                EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                Encode(offset, buff, pos, out pos, residue, out residue);
                EncodeSpecial(F, buff, pos, out pos, residue, out residue);
            }
            if (terminate)
            {
                EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                if (residue >= 0) EncodeSpecial(F, buff, pos, out pos, residue, out residue);
            }

            return pos - start;
        }

        /// <summary>
        /// Nibble 15 is the field separator and terminator; digits stop at 9, and 10 to 14 are
        /// compact scores.
        /// </summary>
        private const int F = 15;

        /// <summary>
        /// Closes a Hex run written by GetBytes. With nothing pending it writes a single 0xFF; with
        /// a digit d pending it writes dF then FF; with F already pending it writes one 0xFF. These
        /// match the lone 0xFF and the two bytes ending in 0xFF that Decode treats as the end of a
        /// key's references. String format writes nothing.
        /// </summary>
        public int Terminate(byte[] buff, int pos)
        {
            if (format == Format.Hex)
            {
                int start = pos;
                if (residue != F) EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                if (residue >= 0) EncodeSpecial(F, buff, pos, out pos, residue, out residue);
                return pos - start;
            }
            return 0;
        }

        /// <summary>
        /// Reads one reference from bRec. n2 holds the current byte while its low nibble is unread
        /// and is -1 once both halves are used, so each step takes either that low nibble or the
        /// high nibble of the next byte. Each number gathers digits until a nibble above 9.
        /// </summary>
        private void Decode()
        {
            int i, n2, d;
            
            // Terminator records end the key's references; Fill then reads the following key line.
            if (blen == 1 && bRec[0] == 0xFF)
            {
                kind = Kind.Null;
                expect = Kind.Key;
                blen = 0;
                return;
            }

            if (blen == 2 && bRec[1] == 0xFF)
            {
                kind = Kind.Null;
                expect = Kind.Key;
                d = bRec[0] & 0x0F;
                blen=0;
                return;
            }
            
            i = 0;
            n2 = bRec[i];
            i++;
            d = (0xF0 & n2) >> 4;
            // A marker nibble in the first high half is skipped, and decoding starts at the low
            // half.
            if (d > 9)  // 0xF
            {
                d = 0x0F & n2;
                n2 = -1;
            }

            filenum = 0;
            while (d < 10)
            {
                filenum = filenum * 10 + d;
                if (n2 < 0)
                {
                    n2 = bRec[i];
                    i++;
                    d = (0xF0 & n2) >> 4;
                }
                else
                {
                    d = 0x0F & n2;
                    n2 = -1;
                }
            }
            // Example: byte 0x3B gives file number 3 and then nibble 11, so score 2 and offset 0.
            if (d < 0xF)
            {
                score = d - 9;
                offset = 0;
            }
            else
            {
                if (n2 < 0)
                {
                    n2 = bRec[i];
                    i++;
                    d = (0xF0 & n2) >> 4;
                }
                else
                {
                    d = 0x0F & n2;
                    n2 = -1;
                }
                score = 0;
                while (d < 10)
                {
                    score = score * 10 + d;
                    if (n2 < 0)
                    {
                        n2 = bRec[i];
                        i++;
                        d = (0xF0 & n2) >> 4;
                    }
                    else
                    {
                        d = 0x0F & n2;
                        n2 = -1;
                    }
                }
                if (n2 < 0)
                {
                    n2 = bRec[i];
                    i++;
                    d = (0xF0 & n2) >> 4;
                }
                else
                {
                    d = 0x0F & n2;
                    n2 = -1;
                }
                offset = 0;
                while (d < 10)
                {
                    offset = offset * 10 + d;
                    if (n2 < 0)
                    {
                        n2 = bRec[i];
                        i++;
                        d = (0xF0 & n2) >> 4;
                    }
                    else
                    {
                        d = 0x0F & n2;
                        n2 = -1;
                    }
                }
            }

            kind = Kind.Ref;

            // Commulative field
            filenum += prevFilenum;
            // Carrying the total forward makes stored values deltas: stored 4 then 3 under one key
            // decode as 4 and 7.
            prevFilenum = filenum;

        }

    }
}
