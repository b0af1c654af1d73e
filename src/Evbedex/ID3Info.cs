using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evbedex
{
    /// <summary>
    /// A class for parsing MP3 ID3 tags.  This class supports v1.x and v2.x.x ID3 tags.
    /// V1.x tags are available through directly accessing the public "v1" properties of the class.
    /// </summary>
    public class ID3Info
    {
        private struct ID3v1Data
        {
            public string Album;
            public string Artist;
            public string Comment;
            public string Genre;
            public string TrackTitle;
            public string Year;
            public string TrackNum;
        }

        /// <summary>
        /// These are bits of the second frame-flag byte; a frame with any of them is skipped.
        /// </summary>
        private enum ID3V2_FRAME_FLAGS
        {
            Compression = 0x08,
            Encryption = 0x04,
            Unsync = 0x02,
            DataLength = 0x01
        }

        private enum ID3V2_HEADER_FLAGS
        {
            Unsync = 0x80,
            ExtHeader = 0x40,
            Footer = 0x10
        }


        /// <summary>
        /// These are the encoding byte values that start a text frame body.
        /// </summary>
        private enum ID3V2_TEXT_ENCODING
        {
            ISO_8559_1 = 0,
            UTF16 = 1,
            UTF16BE = 2,
            UTF8 = 3
        }

        /// <summary>
        /// Values are the raw two-bit layer field, so header bits cast straight to a member.
        /// </summary>
        private enum MP3_LAYER
        {
            Layer3 = 1,
            Layer2 = 2,
            Layer1 = 3,
            RESERVED = 0
        }
        /// <summary>
        /// This is the raw two-bit version field; 3 - value also selects the MP3_SAMPLING_RATES
        /// column.
        /// </summary>
        private enum MP3_VERSION
        {
            MPEG_2_5 = 0,
            MPEG_2 = 2,
            MPEG_1 = 3,
            RESERVED = 1
        }

        private struct MP3FrameHeader
        {
            public MP3_VERSION Version;
            public MP3_LAYER Layer;
            public int SamplingRate;
            public int BitRate;
            public bool Padding;
            public bool CRC;

            /// <summary>
            /// slot size
            /// </summary>
            public int Slot
            {
                get
                {
                    // Padding adds one slot: 4 bytes in layer 1, 1 byte otherwise.
                    return Layer == MP3_LAYER.Layer1 ? 4 : 1;
                }
            }
            /// <summary>
            /// size
            /// </summary>
            public int Size
            {
                get
                {
                    int pad = 0;
                    // BitRate holds kbps from MP3_BIT_RATES, so it is scaled to bits per second
                    // here.
                    int bit = this.BitRate * 1000;

                    // padding
                    if (this.Padding)
                        pad = this.Slot;

                    // div 0
                    if (this.SamplingRate + pad == 0 || this.SamplingRate == 0)
                        return 0;

                    // Layer 1 computes 12 * bit / rate, times 4, plus one 4-byte slot when padded.
                    // The division truncates before the multiply; for example, 32 kbps at 32000 Hz
                    // gives 12 * 4 = 48 bytes.
                    if (this.Layer == MP3_LAYER.Layer1)
                        return (((12 * bit) / this.SamplingRate)) * 4 + pad;
                    else
                    {
                        int coef = 144;
                        // Layer 3 below 32000 Hz (the MPEG-2 and 2.5 columns) uses 72 instead of
                        // 144. For example, 64 kbps at 22050 Hz gives 72 * 64000 / 22050 = 208.
                        if (this.Layer == MP3_LAYER.Layer3 && this.SamplingRate < 32000)
                            coef = 72;

                        // For example, MPEG-1 layer 3 at 128 kbps, 44100 Hz and padded gives 144 *
                        // 128000 / 44100 = 417 (truncated) + 1 = 418 bytes.
                        return (coef * bit) / this.SamplingRate + pad;
                    }
                }
            }
        }

        // The sampling rates table
        private static int[,] MP3_SAMPLING_RATES = { {44100, 22050, 0, 11025},
                                                       {48000, 24000, 0, 12000},
                                                       {32000, 16000, 0, 8000},
                                                       {0,     0,     0 , 0} };

        private static int[,] MP3_BIT_RATES = { {0, 0, 0, 0, 0},
                                                  {32, 32, 32, 32, 8 },
                                                  {64, 48, 40, 48 , 16 },
                                                  {96, 56, 48, 56 , 24 },
                                                  {128, 64, 56, 64 , 32 },
                                                  {160, 80, 64, 80 , 40 },
                                                  {192, 96, 80, 96 , 48 },
                                                  {224, 112, 96, 112 , 56 },
                                                  {256, 128, 112, 128 , 64 },
                                                  {288, 160, 128, 144 , 80 },
                                                  {320, 192, 160, 160 , 96 },
                                                  {352, 224, 192, 176 , 112 },
                                                  {384, 256, 224, 192 , 128 },
                                                  {416, 320, 256, 224 , 144}, 
                                                  {448, 384, 320, 256 , 160 },
                                                  {0, 0, 0, 0, 0}};
        /// <summary>
        /// This caps the text bytes kept per v2 frame.
        /// </summary>
        private const int MAX_FRAME_SIZE = 1024;
        /// <summary>
        /// This is how many frames are averaged when no VBR marker is found.
        /// </summary>
        private const int FRAMES_TO_SAMPLE = 30;
        private const int BUFF_SIZE = 8192; 

        private FileStream fi;
        private ID3v1Data v1Data;
        private bool v1DataOK;
        private Hashtable v2Data;
        private bool v2DataOK;
        private int v2Size;
        private byte v2Flags;
        /// <summary>
        /// Set from the major version in V2ReadData; both false means v2.4 frame rules.
        /// </summary>
        private bool v22Data = false;
        private bool v23Data = false;
        /// <summary>
        /// Once true, the frame loop in V2ReadData stops.
        /// </summary>
        private bool v2BadFrame = false;
        /// <summary>
        /// Holds the start of frames for a tag found through its footer, and 0 otherwise.
        /// </summary>
        private long v2Offset = 0;
        private int vbrFrameCount = 0;

        string playingTime = "";
        #region v2 Frame ID Constants
        /// <summary>
        /// The three arrays are parallel: an index from V22VerifyFrame or V24VerifyFrame picks the
        /// same entry in each. V2ReadData keys every frame by its v2.4 ID, so v2.2 frames share
        /// those keys.
        /// </summary>
        private static string[] ID3V24_FRAMEIDS = {"TALB", "TCOM", "TIT2", "TOPE", "TPE1", "TYER", "COMM",
														"TCON", "TIT1", "TIT3", "TOAL", "TPE2", "TPE3", "TPE4",
														"TEXT", "TMCL", "TIPL", "TENC", "TRCK"};
        /// <summary>
        /// V22VerifyFrame returns the first match, so the second "TAL" at index 10 is never chosen.
        /// "@@@" only keeps positions aligned.
        /// </summary>
        private static string[] ID3V22_FRAMEIDS = {"TAL", "TCM", "TT2", "TOA", "TP1", "TYE", "COM",
														"TCO", "TT1", "TT3", "TAL", "TP2", "TP3", "TP4",
														"TXT", "@@@", "@@@", "TEN", "TRK"};
        private static string[] ID3V2_FRAME_NAMES = {"Album", "Composer", "Track", "Original Artist",
															"Artist", "Year", "Comments", "Genre", "Content", "Subtitle",
															"Original Title", "Band", "Conductor", 
															"Remixed/Interpreted by", "Lyricist", "Musicians", 
															"Credits", "Encoded by", "Track number"};
        #endregion v2 Frame ID Constants

        //string constant containing all the ID3V1 Genres
        private static string[] ID3_GENRES = { "Blues", "Classic Rock", "Country", "Dance", "Disco", "Funk", "Grunge", "Hip-Hop", "Jazz", 
                                                     "Metal", "New Age", "Oldies", "Other", "Pop", "R&B", "Rap", "Reggae", "Rock", "Techno", "Industrial",
                                                     "Alternative", "Ska", "Death Metal", "Pranks", "Soundtrack", "Euro-Techno", "Ambient", "Trip-Hop", "Vocal",
                                                     "Jazz+Funk", "Fusion", "Trance", "Classical", "Instrumental", "Acid", "House", "Game", "Sound Clip",
                                                     "Gospel", "Noise", "Alt. Rock", "Bass", "Soul", "Punk", "Space", "Meditative", "Instrumental Pop",
                                                     "Instrumental Rock", "Ethnic", "Gothic", "Darkwave", "Techno-Industrial", "Electronic", "Pop-Folk",
                                                     "Eurodance", "Dream", "Southern Rock", "Comedy", "Cult", "Gangsta", "Top 40", "Christian Rap", "Pop/Funk",
                                                     "Jungle", "Native American", "Cabaret", "New Wave", "Psychadelic", "Rave", "Showtunes", "Trailer", "Lo-Fi", 
                                                     "Tribal", "Acid Punk", "Acid Jazz", "Polka", "Retro", "Musical", "Rock & Roll", "Hard Rock", "Folk", "Folk-Rock",
                                                     "National Folk", "Swing", "Fast Fusion", "Bebob", "Latin", "Revival", "Celtic", "Bluegrass", "Avantgarde", "Gothic Rock",
                                                     "Progressive Rock", "Psychedelic Rock", "Symphonic Rock", "Slow Rock", "Big Band", "Chorus", "Easy Listening", "Acoustic", "Humour",
                                                     "Speech", "Chanson", "Opera", "Chamber Music", "Sonata", "Symphony", "Booty Brass", "Primus", "Porn Groove", "Satire", "Slow Jam", "Club",
                                                     "Tango", "Samba", "Folklore", "Ballad", "Power Ballad", "Rhythmic Soul", "Freestyle", "Duet", "Punk Rock", "Drum Solo", "A Cappella", "Euro-House",
                                                     "Dance Hall", "Goa", "Drum & Bass", "Club-House", "Hardcore", "Terror", "Indie", "BritPop", "Negerpunk", "Polsk Punk", "Beat", "Christian Gangsta Rap",
                                                     "Heavy Metal", "Black Metal", "Crossover", "Contemporary Christian", "Christian Rock", "Merengue", "Salsa", "Thrash Metal", "Anime", "JPop", "Synthpop"};

        #region Public Methods
        /// <summary>
        /// Construct a new MP3 ID3v1/ID3v2 Reader.  This object will also attempt to detect how long the sound track is.
        /// </summary>
        /// <param name="Mp3FileName"> The full path to the MP3 file that you want to examine.</param>
        /// <param name="txtFileName"> The full path to output text file</param>
        /// <param name="title"> The formatted tilte for txt file</param> 
        public ID3Info(string Mp3FileName, string TxtFileName, out string title)
        {           
            vbrFrameCount = 0;

            fi = new FileStream(Mp3FileName, FileMode.Open, FileAccess.Read);               
            v1Data = new ID3v1Data();
            // The v1 tag must be read before the v2 tag, because V2SeekToHeader uses v1DataOK to
            // step over the 128-byte trailer when it looks for a v2 footer.
            this.V1ReadData();            
            v2Data = new Hashtable(20);
            v2BadFrame = false;           
            this.V2ReadData();           
            try
            {
                // Duration is only estimated when some tag was found. It runs after V2ReadData
                // because the constant-rate estimate subtracts v2Size, and before fi.Close because
                // it reads the stream. Any exception leaves playingTime empty.
                if (v2DataOK || v1DataOK)
                {                    
                    playingTime = GetMP3PlayingTime();
                }
            }
            catch
            {
                playingTime = "";
            }            
            // WriteTxt uses playingTime, so it has to come after the duration step.
            title = WriteTxt(TxtFileName);            
            fi.Close();
        }
        #endregion Constructors

        /// <summary>
        /// Construct a new MP3 ID3v1/ID3v2 Reader.
        /// </summary>
        /// <param name="Mp3FileName"> The full path to the MP3 file that you want to examine.</param>
        public ID3Info(string Mp3FileName)
        {
            // Reads the tags only, without a duration or a text file.
            fi = new FileStream(Mp3FileName, FileMode.Open, FileAccess.Read);
            v1Data = new ID3v1Data();

            this.V1ReadData();

            v2Data = new Hashtable(20);
            v2BadFrame = false;

            this.V2ReadData();

            fi.Close();
        }


        #region ID3v1 Accessor Methods
        /// <summary>
        /// Access the "TrackTitle" attribute of the id3v1 tag.
        /// </summary>
        public string v1TrackTitle
        {
            get
            {
                return v1Data.TrackTitle;
            }

        }
        /// <summary>
        /// Access the "Artist" attribute of the id3v1 tag.
        /// </summary>
        public string v1Artist
        {
            get
            {
                return v1Data.Artist;
            }
        }
        /// <summary>
        /// Access the "Album" attribute of the id3v1 tag.
        /// </summary>
        public string v1Album
        {
            get
            {
                return v1Data.Album;
            }
        }
        /// <summary>
        /// Access the "Comment" attribute of the id3v1 tag.
        /// </summary>
        public string v1Comment
        {
            get
            {

                return v1Data.Comment;
            }
        }
        /// <summary>
        /// Access the "Genre" attribute of the id3v1 tag.
        /// </summary>
        public string v1Genre
        {
            get
            {
                return v1Data.Genre;
            }
        }
        /// <summary>
        /// Access the "Year" Attribute of the id3v1 tag. 
        /// </summary>
        public string v1Year
        {
            get
            {

                return v1Data.Year;

            }
        }
        /// <summary>
        /// Access the "Track" Attribute of the id3v1 tag.  
        /// This tag is only supported for V1.1 or greater.  
        /// </summary>
        public string v1TrackNum
        {
            get
            {

                return v1Data.TrackNum;
            }
        }
        /// <summary>
        /// This booloean value is set to true if the IDv1 tag was found.
        /// </summary>
        public bool v1Success
        {
            get
            {
                return v1DataOK;
            }
        }
        #endregion ID3v1 Accessor Methods

        #region ID3v2 Accessor Methods
        /// <summary>
        /// After a class has been constructed, you can check this value before calling accesor methods.
        /// </summary>
        public bool v2Success
        {
            get
            {
                return v2DataOK;
            }
        }
        #endregion ID3v2 Accessor Methods

        #region Private Methods
        /// <summary>
        /// This routine attempts to find a valid MP3 frame and calculate its atributes. 
        /// </summary>
        /// <param name="position">Starting positing in the file, gets updated to the position after the frame</param> 
        /// <param name="frame">Returned MP3 frame object</param> 
        /// <param name="vbrHeader">Flag hat says of the VBR header has been located or not</param> 
        /// <param name="firstFrame">Flag that indicated if the first valid frame has been found or not</param> 
        /// <returns>Whether the frame was found or not</returns>
        private bool GetMP3Frame(ref long position, out MP3FrameHeader frame, out bool vbrHeader, ref bool firstFrame)
        {
            frame = new MP3FrameHeader();
            byte[] buffer = new byte[BUFF_SIZE];
            fi.Seek(position, SeekOrigin.Begin);

            uint header = 0;
            int read = 0;
            int layerInfo = 0;
            // flag this will become true if we encounter a valid frame
            bool found = false;

            vbrHeader = false;

            while ((read = fi.Read(buffer, 0, BUFF_SIZE)) > 5)
            {
                // i stops at read - 4 so that buffer[i + 3] stays inside the bytes read. A
                // candidate needs 0xFF followed by three set bits, a bit-rate index other than 15
                // and a sampling index other than 3. Each "continue" resumes the scan at the next
                // byte.
                for (int i = 0; i < read - 3; i++)
                {
                    // sync bits of 1's
                    if (buffer[i] == 0xFF && (buffer[i + 1] >> 5) == 7 &&
                        (buffer[i + 2] >> 4) != 0xF && (buffer[i + 2] >> 2 & 0x3) != 3)
                    {
                        header = (uint)((buffer[i] << 24) | (buffer[i + 1] << 16) | (buffer[i + 2] << 8) | buffer[i + 3]);

                        // 00 = MPEG 2.5, 01 = reserved, 10 = MPEG-2, 11 = MPEG-1	
                        frame.Version = (MP3_VERSION)((header >> 19) & 0x03);

                        if (frame.Version == MP3_VERSION.RESERVED)
                            continue;

                        // 00 - reserved, 01 = layer-3, 10 = layer-2, 11 = layer-1
                        frame.Layer = (MP3_LAYER)((header >> 17) & 0x3);

                        if (frame.Layer == MP3_LAYER.RESERVED)
                            continue;

                        // if 0 then 1 else 0
                        frame.CRC = !Convert.ToBoolean((header >> 16) & 0x1);
                        frame.Padding = Convert.ToBoolean((header >> 9) & 0x1);

                        // The column is 3 - Version: MPEG-1 (3) uses column 0, MPEG-2 (2) uses
                        // column 1 and MPEG-2.5 (0) uses column 3. Reserved versions were rejected
                        // above. The row is the two sampling bits, and a zero entry rejects the
                        // candidate.
                        frame.SamplingRate = MP3_SAMPLING_RATES[(header >> 10) & 0x3, 3 - (int)frame.Version];
                        if (frame.SamplingRate == 0)
                            continue;

                        // if we're dealing with the first frame, lets try and get the VBR header
                        if (firstFrame == true && i + 48 < read &&
                            buffer[i + 36] == 0x58 && buffer[i + 37] == 0x69 && buffer[i + 38] == 0x6E &&
                            buffer[i + 39] == 0x67 && (buffer[i + 43] & 0x1) == 0x1)  // all this needs more investigation, see paramvbr.c in LAME source dir
                        {
                            // The frame count after the marker is big-endian in bytes 44..47. The
                            // marker is only checked while firstFrame is true, and only when i +
                            // 48 < read keeps bytes up to i + 47 inside the buffer.
                            vbrFrameCount = ((int)buffer[i + 44] << 24) | ((int)buffer[i + 45] << 16) |
                                            ((int)buffer[i + 46] << 8) | ((int)buffer[i + 47]);
                            vbrHeader = true;
                        }

                        if (frame.Version == MP3_VERSION.MPEG_1)
                        {
                            switch (frame.Layer)
                            {
                                case MP3_LAYER.Layer1:
                                    layerInfo = 0;
                                    break;
                                case MP3_LAYER.Layer2:
                                    layerInfo = 1;
                                    break;
                                case MP3_LAYER.Layer3:
                                    layerInfo = 2;
                                    break;
                            }
                        }
                        else
                        {


                            if (frame.Layer == MP3_LAYER.Layer1)
                                layerInfo = 3;
                            else
                                layerInfo = 4;
                        }
                        // Columns 0..2 are MPEG-1 layers 1..3. Other versions use column 3 for
                        // layer 1 and column 4 for layers 2 and 3. Rows 0 and 15 hold zeros, so
                        // those indices are rejected below.
                        frame.BitRate = MP3_BIT_RATES[(header >> 12) & 0xF, layerInfo];

                        if (frame.BitRate == 0)
                            continue;

                        // if we made it this far, we have a valid frame
                        found = true;
                        firstFrame = false;

                        // The next search starts one frame past this header. Stream position minus
                        // bytes read plus i is the header's file offset; for example, offset 4096
                        // with Size 417 gives position 4513.
                        position = (fi.Position - read + i + frame.Size);
                        break;
                    }

                }     // for               
                // if it was found return        
                if (found)
                    break;

                // Steps back four bytes so that a header split across two reads is seen whole in
                // the next buffer. The loop ends once a read returns five bytes or fewer, and
                // false is returned.
                fi.Seek(-4, SeekOrigin.Current);
            }
            return found;
        }
        /// <summary>
        /// Routine for calculating the length of an MP3 file, with an additional fall back method.
        /// Routine assumes that the frame header is aligned on 4.   
        /// </summary>
        private string GetMP3PlayingTime()
        {
            string duration = "";            
            long position = 0;            
            MP3FrameHeader frame;
            float length = 0;

            uint mpeg1 = 0;
            uint mpeg2 = 0;

            bool firstFrame = true;
            bool vbrHeader = false;

            // save the first frame here, we may need it later if it's a fixed rate MP3 file
            int framesToGo = FRAMES_TO_SAMPLE;
            ArrayList foundFrames = new ArrayList(FRAMES_TO_SAMPLE);

            // The first valid frame clears firstFrame, so a VBR marker is only found there. Each
            // call advances position by one frame.
            while (this.GetMP3Frame(ref position, out frame, out vbrHeader, ref firstFrame))
            {
                // The post-decrement keeps exactly the first FRAMES_TO_SAMPLE frames. After the
                // 30th add framesToGo is 0 and the loop breaks, so at most 30 frames are read.
                if (framesToGo-- > 0)
                    foundFrames.Add(frame);

                // determine MPEG version, this is used later if we dont find a VBR header
                if (frame.Version == MP3_VERSION.MPEG_1)
                    mpeg1++;
                else
                    mpeg2++;

                if (vbrHeader || framesToGo <= 0)
                    break;
            }
            // frame is the one that carried the marker, since the loop stops right after it. For
            // example, 10000 frames at 44100 Hz gives 10000 * 576 / 44100 ≈ 130.6 s before the
            // MPEG-1 doubling below.
            if (vbrHeader)       // if VBR just set the length here and return
                length = this.vbrFrameCount * (576.0f / frame.SamplingRate);
            else
            {
                int size = 0;
                int rate = 0;
                long totalFrames = 0;

                // No frame found means no duration, and WriteTxt then leaves it out.
                if (foundFrames.Count <= 0)
                    return "";

                for (int i = 0; i < foundFrames.Count; i++)
                {
                    size += ((MP3FrameHeader)foundFrames[i]).Size;
                    rate += ((MP3FrameHeader)foundFrames[i]).SamplingRate;
                }

                // These are integer averages, so fractions are dropped. A zero result returns ""
                // just below.
                size /= foundFrames.Count;
                rate /= foundFrames.Count;

                if (size <= 0 || rate <= 0)
                    return "";

                // Constant-rate estimate from the averaged frame size. For example, a
                // 5,000,000-byte file with v2Size 4000 and size 417 gives 4,996,000 / 417 = 11980
                // frames. That is ≈ 156.5 s at 44100 Hz, doubled below for MPEG-1 to 312 s, shown
                // as "05:12".
                totalFrames = (fi.Length - this.v2Size) / size;
                length = totalFrames * (576.0f / rate);
            }
            // 2 calls to the encoder for MPEG-1, always use 2 for MPEG-2 version per header didscription 
            if (mpeg1 > mpeg2)
                length *= 2;

            // The cast drops fractional seconds.
            TimeSpan ts = new TimeSpan(0, 0, 0, (int)length, 0);

            // Minutes and seconds always have two digits. Hours are prefixed unpadded; for
            // example, 3725 s gives "1:02:05".
            duration = string.Format("{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);
            if (ts.Hours > 0)
                duration = ts.Hours + ":" + duration;

            return duration;
        }
        /// <summary>
        /// Replace null chars with spaces
        /// </summary>
        /// <param name="dirty"></param>
        /// <returns></returns>
        private byte[] CleanByteArray(byte[] dirty)
        {
            // The output has the same length and order as the input; only 0x00 bytes change, to
            // 0x20.
            byte[] clean = new byte[(uint)dirty.Length]; //Size of clean byte[] is that of the dirty one
            int x = 0;
            for (int i = 0; i < dirty.Length; i++)
            {
                if (dirty[i] != 0x00)
                {
                    clean[x++] = dirty[i];
                }
                else
                {
                    clean[x++] = 0x20; //insert a space instead of the \0
                }

            }
            return clean;

        }
        /// <summary>
        /// Cleans the \0 and trims whitespace from string
        /// </summary>
        /// <param name="dirty"></param>
        /// <returns></returns>
        private string CleanString(string dirty)
        {
            // Text after the first null is dropped, not only the null itself. A null string
            // throws.
            int endPoint = dirty.IndexOf('\0');
            if (endPoint >= 0)
                return (dirty.Substring(0, endPoint).Trim());
            else
                return dirty.Trim();
        }

        /// <summary>
        /// Read V1.x tags from the file.
        /// </summary>
        private void V1ReadData()
        {
            byte[] myV1Data = new byte[128];
            v1DataOK = false;
            try
            {
                // A file shorter than 128 bytes makes this seek throw, and the catch sets v1DataOK
                // to false.
                fi.Seek(-128, SeekOrigin.End);
                fi.Read(myV1Data, 0, 128);  //Read tag

                //if it's a v1.x tag, will be "tag" in first 3 chars
                if (Encoding.Default.GetString(myV1Data, 0, 3) != "TAG")
                {
                    v1DataOK = false;
                    return;
                }
                // The fixed v1 layout is title 3..32, artist 33..62, album 63..92, year 93..96 and
                // comment 97..124. CleanString cuts each field at its first null and trims it.
                v1Data.TrackTitle = CleanString(Encoding.Default.GetString(myV1Data, 3, 30));
                v1Data.Artist = CleanString(Encoding.Default.GetString(myV1Data, 33, 30));
                v1Data.Album = CleanString(Encoding.Default.GetString(myV1Data, 63, 30));
                v1Data.Year = CleanString(Encoding.Default.GetString(myV1Data, 93, 4));
                v1Data.Comment = CleanString(Encoding.Default.GetString(myV1Data, 97, 28));
                // Byte 126 is always turned into a decimal string, so a tag without a track number
                // gives "0", never "".
                v1Data.TrackNum = myV1Data[126].ToString();
                // The genre byte indexes ID3_GENRES; values past the table leave Genre as "".
                byte genre = myV1Data[127];
                //Handle genre
                if (genre < ID3_GENRES.Length)
                    v1Data.Genre = ID3_GENRES[genre];
                else
                    v1Data.Genre = "";

                v1DataOK = true;
            }
            catch (Exception)
            {
                v1DataOK = false;
            }
            return;
        }
        /// <summary>
        /// Verify that the frameID is valid in v2.2.x
        /// </summary>
        /// <param name="FrameID">the 3char frame ID to look up in the valid Frame table</param>
        /// <returns>returns the array index of the valid frame id</returns>
        private int V22VerifyFrame(string FrameID)
        {
            for (int i = 0; i < ID3V22_FRAMEIDS.Length; i++)
            {
                if (ID3V22_FRAMEIDS[i] == FrameID)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Not Implemented
        /// </summary>
        /// <param name="fi"></param>
        private void V24SeekFrame(FileStream fi)
        {
            v2BadFrame = true;
            return;

        }
        /// <summary>
        /// Verify that the frameID is valid in v2.4.x
        /// </summary>
        /// <param name="FrameID">the 4char frame ID to look up in the valid Frame table</param>
        /// <returns>returns the array index of the valid frame id</returns>
        private int V24VerifyFrame(string FrameID)
        {
            for (int i = 0; i < ID3V24_FRAMEIDS.Length; i++)
            {
                if (ID3V24_FRAMEIDS[i] == FrameID)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Converts the ID3 V2 Synch safe 4 byte integer to a regular 4byte integer
        /// </summary>
        /// <param name="SynchSafeInt">4 byte int</param>
        /// <returns>the regular integer value</returns>
        private int V2DecodeSynchSafeInt(byte[] SynchSafeInt)
        {
            int size = 0x00;
            if (SynchSafeInt.Length < 4)
                return size;
            // Each byte gives its low 7 bits, most significant first, so the result is below 2^28.
            // For example, 00 00 02 01 gives 2 * 128 + 1 = 257. Arrays shorter than 4 give 0, and
            // longer ones use only the first four bytes.
            size = ((int)SynchSafeInt[3] & 0x7F);
            size += ((int)SynchSafeInt[2] & 0x7F) << 7;
            size += ((int)SynchSafeInt[1] & 0x7F) << 14;
            size += ((int)SynchSafeInt[0] & 0x7F) << 21;

            return size;
        }
        /// <summary>
        /// Retieves frame ID and frame data from the id3v2 tag
        /// </summary>
        /// <param name="FrameIDIndex"></param>
        /// <param name="Data"></param>
        /// <returns></returns>
        private bool V2ParseFrame(out int FrameIDIndex, out string Data)
        {
            // v2.3 and v2.4 frame headers are a 4-byte ID, a 4-byte size and 2 flag bytes. v2.2
            // has a 3-byte ID, a 3-byte size and no flags, so FrameFlags stays zero and passes the
            // flag check. On entry the stream must sit at a frame header.
            byte[] IDBuffer = new byte[MAX_FRAME_SIZE];
            byte[] FrameID = new byte[4];
            byte[] FrameSize = new byte[4];
            byte[] FrameFlags = new byte[2];
            byte FrameEncoding = 0x00;
            Data = "";
            FrameIDIndex = -1;
            int siz = 0; //size
            int headerSiz = 0; //the size of composite of flags/size/frameid
            bool frameIsComment = false;

            //Get the 4byte Frame ID
            if (!v22Data)
                fi.Read(FrameID, 0, 4);
            else
                fi.Read(FrameID, 0, 3);

            // It's actually padding.  Hopefully it won't exist, but it does.
            if (!v22Data && !v23Data && Encoding.Default.GetString(FrameID, 0, 4) == "SEEK")
            {
                // This only applies to v2.4, where neither version flag is set. A SEEK frame stops
                // parsing for the rest of the tag, and frames already read are kept.
                V24SeekFrame(fi);
                return false;
            }

            //Get the 4byte Frame Length
            if (!v22Data)
                fi.Read(FrameSize, 0, 4);
            else
                fi.Read(FrameSize, 0, 3);

            //Get Frame Specific Flags
            if (!v22Data)
                fi.Read(FrameFlags, 0, 2);

            // Verify this is a valid Field ID
            if (!v22Data)
                FrameIDIndex = V24VerifyFrame(Encoding.Default.GetString(FrameID, 0, 4));
            else
                FrameIDIndex = V22VerifyFrame(Encoding.Default.GetString(FrameID, 0, 3));

            //Calculate the size of the frame
            if (v22Data)
            {
                // Three size bytes, big-endian: 00 01 00 is 256.
                siz = (((int)FrameSize[2] << 0x00)) +
                          (((int)FrameSize[1] << 0x08)) +
                          (((int)FrameSize[0] << 0x10));
            }
            else if (v23Data)  //For some reason some mp3 tag writes are non synch safe
            {
                // A plain 32-bit big-endian size, where v2.4 uses synchsafe. For example, bytes 00
                // 00 01 00 are 256 here but 128 as synchsafe.
                siz = (((int)FrameSize[3] << 0)) +
                          (((int)FrameSize[2] << 8)) +
                          (((int)FrameSize[1] << 16)) +
                          (((int)FrameSize[0] << 24));
            }
            else
                siz = V2DecodeSynchSafeInt(FrameSize);

            // May have run into padding, quit
            if (siz > v2Size)
            {
                // A size beyond the whole tag is taken as reaching padding. Setting v2BadFrame
                // ends the loop in V2ReadData.
                v2BadFrame = true;//Padding is nulls
                return false;
            }

            // unknown frame ID, seek to next frame
            if (FrameIDIndex < 0)
            {
                // An unknown ID is skipped by its size. Returning false only drops this frame; the
                // loop goes on.
                fi.Seek(siz, SeekOrigin.Current);
                return false;
            }
            // Does this Frame have any special considerations we need to know about?				
            if (!V2ValidateFrameFlags(FrameFlags[1]))
            {
                fi.Seek(siz, SeekOrigin.Current);
                return false;
            }
            // header size always atleast 1
            headerSiz = 1;

            // Frame encoding			
            FrameEncoding = (byte)fi.ReadByte();

            // We're dealing with a comment, which has a language code sting embedded that we need to ignore
            if (ID3V24_FRAMEIDS[FrameIDIndex] == "COMM")
            {
                // The index is shared between versions, so a v2.2 "COM" frame also takes this
                // path. The 3 language bytes count toward headerSiz because they are part of siz.
                fi.Seek(3, SeekOrigin.Current);
                headerSiz += 3;

                // we need to clean out the nulls
                frameIsComment = true;
            }
            // Read the data for the frame
            int len = siz > MAX_FRAME_SIZE ? MAX_FRAME_SIZE : siz - headerSiz;
            // Reads siz - headerSiz bytes, capped at MAX_FRAME_SIZE. For example, TIT2 of size 11
            // is 1 encoding byte and 10 text bytes, and a COMM of size 20 reads 16.
            fi.Read(IDBuffer, 0, len);//Read Data

            // Need to detect whether the comment was a comment header stuff, OR whether the comment deserves some cleansing
            // The original way of determining this packed the 3 bytes of language code lookup into Frame encoding byte, was incorrectly assuming it was a 
            // 4 byte int.  proper solution nees more investigation

            // Seek til the end of the frame if it's larger, should be padding here
            if (siz > len)
            {
                // Skips what the cap left unread, so the stream ends at the next frame. For
                // example, siz 2000 with one header byte reads 1024 and skips 975. When nothing
                // was capped this seeks 0.
                fi.Seek(siz - len - headerSiz, SeekOrigin.Current);
            }
            //Convert the buffer to a string
            if (FrameEncoding == (byte)ID3V2_TEXT_ENCODING.UTF16)
            {
                // Encoding byte 1 is decoded as little-endian UTF-16, 2 as big-endian and 3 as
                // UTF-8. Any other value, including 0, uses Encoding.Default.
                UnicodeEncoding n = new UnicodeEncoding(false, true);
                Data = n.GetString(IDBuffer, 0, len);
            }
            else if (FrameEncoding == (byte)ID3V2_TEXT_ENCODING.UTF16BE)
            {
                UnicodeEncoding n = new UnicodeEncoding(true, false);
                Data = n.GetString(IDBuffer, 0, len);
            }
            else if (FrameEncoding == (byte)ID3V2_TEXT_ENCODING.UTF8)
                Data = Encoding.UTF8.GetString(IDBuffer, 0, len);
            else
                Data = Encoding.Default.GetString(IDBuffer, 0, len);

            // the comment's nulls are cleaned once it is text: in UTF-16 a null byte is half of a character
            if (frameIsComment == true)
                Data = Data.Replace('\0', ' ');

            //Music takes genres in different types, so send all through parsegenre
            if (ID3V24_FRAMEIDS[FrameIDIndex] == "TCON")
                Data = V2ParseGenre(Data);

            return true;
        }
        /// <summary>
        /// Handles the three major cases of the Genre frame parsing
        /// 1) Just a string, ie "rock"
        /// 2) a numeric index into id3v1 table, ie. "17"
        /// 3) a numeric index pluse id3v1 genres, ie "(21)Thrash Metal"
        /// </summary>
        /// <param name="GenreData"></param>
        /// <returns></returns>
        private string V2ParseGenre(string GenreData)
        {
            //1. check if there's any parentheses, and remove if so
            string noPars = Regex.Replace(GenreData, @"\W", "");
            // check if int
            int genreIdx = -1;
            // All non-word characters are stripped first, so "(17)" parses as 17 and gives "Rock".
            // Leftover letters, an empty result or an overflowing number go to the catch.
            try
            {
                genreIdx = int.Parse(noPars);
            }
            catch
            {
                // Non-numeric genres keep their text; nulls between values become ", ".
                return GenreData.Replace(@"RX", @" Remix ").Replace(@"CR", @" Cover ").Replace("\0", ", ");
            }
            // Numbers past the table give "Unknown". Minus signs were stripped, so the value is
            // never negative.
            if (genreIdx >= 0 && genreIdx < ID3_GENRES.Length)
            {
                return ID3_GENRES[genreIdx];
            }

            // else return unknown
            return "Unknown";
        }
        /// <summary>
        /// Attempt to read a valid v2.x.x ID3 Tag. 
        /// </summary>
        private void V2ReadData()
        {
            byte[] buffer = new byte[MAX_FRAME_SIZE];
            v2DataOK = false;
            int frameIDIndex = -1;  // this has to be the same as byref variable
            string frameText;
            try
            {
                if (!V2SeekToHeader(fi))
                    return;

                //Get Version Byte
                fi.Read(buffer, 0, 2);


                //Verify the version
                if (buffer[0] > 4)
                    return;
                else
                {
                    // Major version 2 or 3 selects that frame format. Version 4 leaves both flags
                    // false, which V2ParseFrame treats as v2.4.
                    if (buffer[0] == 3)
                        this.v23Data = true;

                    if (buffer[0] == 2)
                        this.v22Data = true;

                    if (buffer[0] < 2)
                        return;
                }


                // 2nd byte is not relevant  
                fi.Read(buffer, 0, 1);

                // Get flags, really only want the unsynch flag
                v2Flags = buffer[0];

                //Get the 4byte header length
                fi.Read(buffer, 0, 4);

                // v2Size excludes the 10-byte header. v2Offset is added to it below to get where
                // the frame loop stops.
                v2Size = V2DecodeSynchSafeInt(buffer);

                // V2SkipExtendedHeader sets v2BadFrame, so no frames are read and v2DataOK stays
                // false.
                if ((v2Flags & (byte)ID3V2_HEADER_FLAGS.ExtHeader) != 0)
                    V2SkipExtendedHeader(fi);

                // A tag-wide unsync flag also leaves v2DataOK false.
                if ((v2Flags & (byte)ID3V2_HEADER_FLAGS.Unsync) != 0)
                    return;

                while (fi.Position < v2Size + v2Offset && !v2BadFrame)
                {
                    if (this.V2ParseFrame(out frameIDIndex, out frameText))
                    {
                        string frame = ID3V24_FRAMEIDS[frameIDIndex];
                        // v2DataOK becomes true on the first parsed frame, so a tag holding only
                        // skipped frames reports false. CleanString below cuts the text at its
                        // first null.
                        v2DataOK = true;

                        //clean frameText of string artifacts, whitespace, and nulls
                        frameText = CleanString(frameText);

                        // this is a new entry in the hashtable
                        if (!v2Data.ContainsKey(frame))
                            v2Data.Add(frame, frameText);
                        else
                        {
                            // frame itself is repeated,  just append to existing entry, v2.2 and v2.3 don't have standard repeated entries                            
                            string curValue = (string)v2Data[frame];
                            // A repeated ID is joined to the earlier value with a space, in file
                            // order.
                            v2Data.Remove(frame);
                            curValue = curValue + " " + frameText;
                            v2Data.Add(frame, curValue);
                        }
                    }

                }
            }
            catch (Exception)
            {
                // Frames already stored stay in v2Data, but WriteTxt ignores them while v2DataOK
                // is false.
                v2DataOK = false;
            }
            return;
        }
        /// <summary>
        /// Determines if the file has one of the special 3DI headers present.  
        /// If one is detected, will position the stream at ID3v2 start 
        /// </summary>
        /// <param name="fi"></param>
        /// <returns></returns>
        private bool V2SeekToHeader(FileStream fi)
        {
            byte[] buffer = new byte[4];
            // v2Offset stays 0 for a tag at the start of the file. A file shorter than 10 bytes
            // makes a seek below throw, which V2ReadData catches.
            v2Offset = 0;

            //the beginning of the file is the first place we can expect to find ID3 header, so check there.
            fi.Seek(0, SeekOrigin.Begin);
            fi.Read(buffer, 0, 3);
            if (Encoding.Default.GetString(buffer, 0, 3) == "ID3")
                return true;

            // It's not at the front.  Is there a version one header at the back?
            if (v1DataOK)
                fi.Seek(-128 - 10, SeekOrigin.End);
            else
                fi.Seek(-10, SeekOrigin.End);

            //Find the marker, it's three chars long
            fi.Read(buffer, 0, 3);
            // A footer sits 10 bytes before the end, or 10 bytes before the 128-byte v1 tag. After
            // "3DI" come 3 bytes, skipped by the next read, and then the synchsafe size.
            if (Encoding.Default.GetString(buffer, 0, 3) == "3DI")    // not a typo!
            {
                // Read the length of the ID3v2 tag - 4 bytes long, synchronized find it
                fi.Read(buffer, 0, 3);
                fi.Read(buffer, 0, 4);
                int headerLength = V2DecodeSynchSafeInt(buffer);
                // back the amount of the headerLength off the current position, but don't forget the defacto id3 header length 
                fi.Seek(-headerLength - 20, SeekOrigin.End);

                // If there's a v1Tag header that's another 128 bytes back.
                if (v1DataOK)
                    fi.Seek(-128, SeekOrigin.Current);

                // The size excludes header and footer, so seeking size + 20 back from the end
                // (plus 128 for a v1 tag) lands on the tag header. Frames begin 10 bytes later;
                // for example, size 1000 with no v1 tag puts the header at end - 1020 and v2Offset
                // at end - 1010.
                this.v2Offset = fi.Position + 10;

                // There should be a hidden ID3v2 tag(starts with "ID3")
                fi.Read(buffer, 0, 3);

                if (Encoding.Default.GetString(buffer, 0, 3) == "ID3")
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
        /// <summary>
        /// Skips the extended header when found.  NOt implemented
        /// </summary>
        /// <param name="fi"></param>
        private void V2SkipExtendedHeader(FileStream fi)
        {
            v2BadFrame = true; //looses where we are
            return;
        }
        /// <summary>
        /// returns the compression, encryption, unsync, datalength flags.  only unsync is supported if the flag exists
        /// </summary>
        /// <param name="flags"></param>
        /// <returns></returns>
        private bool V2ValidateFrameFlags(byte flags)
        {
            // Only the format flag byte, FrameFlags[1], is checked. Any of these bits makes the
            // caller skip the frame body.
            if ((flags & (byte)ID3V2_FRAME_FLAGS.Compression) == 8)  // Compression
                return false;

            if ((flags & (byte)ID3V2_FRAME_FLAGS.Encryption) == 4)  // Encryption
                return false;

            if ((flags & (byte)ID3V2_FRAME_FLAGS.Unsync) == 2)  // Unsync
                return false;

            if ((flags & (byte)ID3V2_FRAME_FLAGS.DataLength) == 1)  // data lentgh indicator
                return false;

            return true;
        }
        /// <summary>
        /// Writes tag info to txt, all the available fields
        /// And construct a formatted track title
        /// </summary>
        /// <param name="FileName"></param>
        private string WriteTxt(string FileName)
        {
            // With no tag, "" is returned and no file is created.
            if (!v2DataOK && !v1DataOK)
                return "";

            StringBuilder v1Info = new StringBuilder();
            StringBuilder v2Info = new StringBuilder();

            // An existing file is overwritten.
            StreamWriter infoFile = new StreamWriter(FileName, false /*no append*/);

            if (playingTime != "")
            {
                v1Info.Append(playingTime + " ");
                v2Info.Append(playingTime + " ");
            }

            if (v2DataOK)
            {
                if (v2Data.ContainsKey("TPE1") && !v2Data["TPE1"].Equals(""))                  
                    v2Info.Append(v2Data["TPE1"] + ": ");
                if (v2Data.ContainsKey("TIT2") && !v2Data["TIT2"].Equals(""))                   
                    v2Info.Append(v2Data["TIT2"]);
                if (v2Data.ContainsKey("TALB") && !v2Data["TALB"].Equals(""))                   
                    v2Info.Append(", from the album, \"" + v2Data["TALB"] + "\"");
                if (v2Data.ContainsKey("TYER") && !v2Data["TYER"].Equals(""))                    
                    v2Info.Append(" (" + v2Data["TYER"] + ")");
                if (v2Data.ContainsKey("TRCK") && !v2Data["TRCK"].Equals(""))
                    v2Info.Append("[trk " + v2Data["TRCK"] + "]"); 
            }
            if (v1DataOK)
            {
                infoFile.WriteLine("All ID3V1 tags:");
                if (v1Artist != "")
                {
                    v1Info.Append(v1Artist + ": ");
                    infoFile.WriteLine("Arist: " + v1Artist); 
                }
                if (v1TrackTitle != "")
                {
                    v1Info.Append(v1TrackTitle);
                    infoFile.WriteLine("Title: " + v1TrackTitle); 
                }
                if (v1Album != "")
                {
                    v1Info.Append(", from the album \"" + v1Album + "\"");
                    infoFile.WriteLine("Album: " + v1Album); 
                }
                if (v1Year != "")
                {
                    v1Info.Append(" (" + v1Year + ")");
                    infoFile.WriteLine("Year: " + v1Year); 
                }
                // v1TrackNum is never empty when v1DataOK is true, so a v1 title always ends with
                // a track part.
                if (v1TrackNum != "")
                {
                    v1Info.Append("[trk " + v1TrackNum + "]");
                    infoFile.WriteLine("Track:" + v1TrackNum); 
                }
                if (v1Comment != "")                    
                    infoFile.WriteLine("[Comment:" + v1Comment + "]");                                
                if(v1Data.Genre !="")
                    infoFile.WriteLine("Genre:"+	v1Data.Genre);
            }
            if (v2DataOK)
            {
                infoFile.WriteLine("All ID3V2 tags:");
                // Hashtable order is unspecified, so v2 lines are not in file order.
                foreach (string theTag in v2Data.Keys)
                {
                    infoFile.WriteLine(theTag + ":" + v2Data[theTag] + " ");                        
                }
            }
            infoFile.Close();

            // construct formatted track title.
            if(!v2DataOK)
                return v1Info.ToString();

            if(!v1DataOK)
                return v2Info.ToString();
 
            // With both tags present the longer title wins, and a tie goes to v2. Both start with
            // the same duration prefix, so it does not sway the comparison.
            return (v2Info.Length >= v1Info.Length ? v2Info.ToString() : v1Info.ToString());  
        }
        #endregion Private Methods
    }
}
