/*
 * Runs the search engine end to end over a folder of small files. Searches go through
 * service_request, the way the program's own page requests do, and the results are read from the
 * text of the main panel. EngineFixture builds the index once for the whole class: files arrive
 * one per builder run, one file is indexed and then deleted, and finally a pair arrives in a run
 * that an unregistered copy stops. It records what those runs left behind for the tests to check.
 * The tests cover results pages, query parsing, the database wrapper and reader, index file
 * cleanup, registration checks, drive lookup and folder membership. BuilderThreadTests runs
 * FHMain.DoBuild itself on a thread, over a folder of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evbedex;
using Evbedex.GUI;
using Evbedex.GUI.Panels;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// The engine over a folder of its own, indexed by the builder on its own thread as FHMain.DoBuild runs it.
    /// </summary>
    public class EngineFixture : ProgramFixture
    {
        /// <summary>
        /// Docs is the single folder the fixture indexes; the base fixture is handed its relative
        /// name.
        /// </summary>
        public readonly string Docs;

        public EngineFixture() : base("docs", ".txt .htm .html .pdf")
        {
            Docs = Path.Combine(Root, "docs");
            // The server is started before any build or search. Dispose stops it.
            FHMain.EBS.start_server(null);

            // an unregistered copy's builder stops after a batch of more than one file (Builder.build_index_batch),
            // so the files arrive one at a time, each indexed by a run of its own
            Add("harbour.txt", "The lighthouse keeper rowed across the harbour at dawn.");
            Add("orchard.txt", "Apple trees in the orchard need pruning before the lighthouse festival.");
            Add("recipe.html", "<html><head><title>Soup</title></head><body><p>Simmer the pumpkin soup slowly.</p></body></html>");
            Add("plan {draft}.txt", "A plan of the marigold bed by the garden wall.");
            // The PDF test helpers build a one-page file whose compressed content stream shows a
            // single line of text. The estuary search checks that this text was extracted.
            File.WriteAllBytes(Path.Combine(Docs, "tides.pdf"), PdfExtractorTests.OnePage(PdfExtractorTests.Helvetica,
                PdfExtractorTests.Stream("/FlateDecode", "BT /F1 12 Tf 72 700 Td (Spring tides flood the estuary) Tj ET\n")));
            // The files added above were each indexed by their own run; this run indexes tides.pdf
            // alone.
            Build();
            Add("draft.txt", "A quince draft that is thrown away.");

            // the next run finds draft.txt deleted: its index records go (read them with the reader open)
            File.Delete(Path.Combine(Docs, "draft.txt"));
            Build();
            Search(Query(all: "lighthouse"));
            // Both lookups run after the search above has opened the reader. "quince" occurs only
            // in the deleted draft.txt and "keeper" only in harbour.txt, so the first result
            // should be null and the second should not.
            DeletedFileRecords = FHMain.EBS.DBW.Lookup("quince", FHMain.EBS.G);
            KeptFileRecords = FHMain.EBS.DBW.Lookup("keeper", FHMain.EBS.G);

            // two new files at once: the run is stopped after their batch, before they are searchable
            File.WriteAllText(Path.Combine(Docs, "kestrel1.txt"), "A kestrel hovers.");
            File.WriteAllText(Path.Combine(Docs, "kestrel2.txt"), "The kestrel dives.");
            // ThreadState values are flags that can be combined, so the AbortRequested bit is
            // tested with & rather than compared with ==.
            PairRunStopped = (Build() & ThreadState.AbortRequested) != 0;
        }

        public readonly Hashtable DeletedFileRecords, KeptFileRecords;
        public readonly bool PairRunStopped;

        void Add(string name, string text)
        {
            File.WriteAllText(Path.Combine(Docs, name), text);
            Build();
        }

        /// <summary>One run of the builder thread, as FHMain.DoBuild starts it; gives how the thread ended.</summary>
        ThreadState Build()
        {
            // The phase returned by the first call is passed into the second, in the order
            // FHMain.DoBuild runs them.
            Thread builder = new Thread(() => {
                int phase = FHMain.EBS.do_builder(null, 0, IndexMode.Sample, false);
                FHMain.EBS.do_builder(null, phase, IndexMode.IncrCut, false);
            });
            builder.Start();
            // A run that takes longer than 60 seconds fails the fixture with this message.
            Assert.True(builder.Join(60000), "the builder did not finish");
            return builder.ThreadState;
        }

        public static string Query(string all = "", string phrase = "", string none = "", string name = "")
        {
            // All six fields are always present, in this order, and the values go in unencoded, so
            // an & or = typed into a value stays in the string as typed. For example, Query(all:
            // "pumpkin") gives "all=pumpkin&phrase=&any=&none=&date=&name=".
            return "all=" + all + "&phrase=" + phrase + "&any=&none=" + none + "&date=&name=" + name;
        }

        /// <summary>The results page the engine writes for a search-LO-HI?... request.</summary>
        public string Search(string query)
        {
            // "search-1-10" asks for results 1 to 10. The request writes its page into the main
            // panel, which Page then reads.
            FHMain.EBS.service_request(new string[] { "GET", "search-1-10?" + query }, "", 0, 200, true);
            return Page;
        }

        public string Page
        {
            // This is the text of the first FHMainPanel among the controls of FHMain.EBS.G; every
            // search in these tests replaces it.
            get { return FHMain.EBS.G.Controls.OfType<FHMainPanel>().First().rtfArea.Text; }
        }

        public override void Dispose()
        {
            // This stops what the constructor started, before the base fixture does its own
            // cleanup.
            FHMain.EBS.finish_server();
            FHMain.EBS.Efs.Close();
            base.Dispose();
        }
    }

    [Collection("registry")]
    public class EngineTests : IClassFixture<EngineFixture>
    {
        readonly EngineFixture engine;

        public EngineTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void AWordInOneFileFindsThatFileOnlyWithAnExtract()
        {
            // "pumpkin" occurs only in recipe.html, so there must be exactly one result.
            string page = engine.Search(EngineFixture.Query(all: "pumpkin"));
            Assert.Contains("Result 1 of 1", page);
            Assert.Contains("recipe.html", page);
            Assert.Contains("Simmer the pumpkin soup", page);
            Assert.DoesNotContain("harbour.txt", page);
            // an expired copy is told how many results it cannot see: here none
            Assert.DoesNotContain("The remaining 1 results", page);

            // This result can only come from text extracted from the compressed PDF stream.
            page = engine.Search(EngineFixture.Query(all: "estuary"));
            Assert.Contains("Result 1 of 1", page);
            Assert.Contains("tides.pdf", page);
            Assert.Contains("Spring tides flood the estuary", page);
        }

        [Fact]
        public void PhraseFindsOnlyTheExactPhrase()
        {
            string page = engine.Search(EngineFixture.Query(phrase: "lighthouse keeper"));
            Assert.Contains("harbour.txt", page);
            Assert.DoesNotContain("orchard.txt", page);
            // The same two words in reverse order match nothing, which shows that a phrase keeps
            // its word order.
            Assert.Contains("There are no files", engine.Search(EngineFixture.Query(phrase: "keeper lighthouse")));
        }

        [Fact]
        public void NoneDropsTheFilesWithTheWord()
        {
            // Without the none field orchard.txt is found, so its absence in the next search comes
            // from the excluded word alone.
            Assert.Contains("orchard.txt", engine.Search(EngineFixture.Query(all: "lighthouse")));
            string page = engine.Search(EngineFixture.Query(all: "lighthouse", none: "apple"));
            Assert.Contains("harbour.txt", page);
            Assert.DoesNotContain("orchard.txt", page);
        }

        [Fact]
        public void NameMatchesTheFileName()
        {
            string page = engine.Search(EngineFixture.Query(name: "orch"));
            Assert.Contains("orchard.txt", page);
            Assert.DoesNotContain("harbour.txt", page);
            // A name pattern of *.html matches recipe.html but not a .txt file.
            Assert.DoesNotContain("orchard.txt", engine.Search(EngineFixture.Query(name: "*.html")));
            // A < in the name is refused as a bad file name.
            Assert.Contains("Bad filename specification", engine.Search(EngineFixture.Query(name: "a<b")));

            // an & or = in the name is part of the name, not the start of another field
            Assert.Contains("There are no files that match", engine.Search(EngineFixture.Query(name: "q&a")));
            Assert.Contains("There are no files that match", engine.Search(EngineFixture.Query(name: "a=b")));
        }

        [Fact]
        public void EncodedCharactersInTheQueryAreDecoded()
        {
            // %22 is a double quote, so the two words are searched as a phrase
            string page = engine.Search("all=%22lighthouse+keeper%22&phrase=&any=&none=&date=&name=");
            Assert.Contains("harbour.txt", page);
            Assert.DoesNotContain("orchard.txt", page);

            // %2F is a slash, so the date is read as a date
            page = engine.Search("all=&phrase=&any=&none=&date=3%2F4%2F2005&name=");
            // The date is parsed in the current culture and shown in it, so the expected text is
            // built the same way rather than written out.
            Assert.Contains("Date: " + DateTime.Parse("3/4/2005").ToShortDateString(), page);
            Assert.DoesNotContain("Bad date format", page);
        }

        [Fact]
        public void LastWeekRunsFromSundayToSaturdayOfThePreviousWeek()
        {
            string page = engine.Search("all=&phrase=&any=&none=&date=last week&name=");
            System.Text.RegularExpressions.Match range =
                System.Text.RegularExpressions.Regex.Match(page, "Date range: (\\S+) to (\\S+)");
            Assert.True(range.Success, page);
            // For example, if today is a Wednesday, "last week" runs from the Sunday ten days ago
            // to the Saturday four days ago. That is before today and within the past 14 days.
            DateTime first = DateTime.Parse(range.Groups[1].Value), last = DateTime.Parse(range.Groups[2].Value);
            Assert.Equal(DayOfWeek.Sunday, first.DayOfWeek);
            Assert.Equal(first.AddDays(6), last);
            Assert.True(last < DateTime.Today);
            Assert.True(first >= DateTime.Today.AddDays(-14));
        }

        [Fact]
        public void ATermWithRegexCharactersIsHighlightedAndNavigatedAsPlainText()
        {
            // The any field starts with an unmatched parenthesis, which has to be treated as a
            // plain character and not as part of a pattern.
            string page = engine.Search("all=&phrase=&any=(soup pumpkin&none=&date=&name=");
            Assert.Contains("recipe.html", page);
            Assert.Contains("Simmer the pumpkin soup", page);

            // the extract's navigation links look for the same terms in the file
            int num = 0;
            // Info numbers start at 1, and GetInfo returns null for a number that is not in use.
            for (int i = 1; i <= FHMain.EBS.DBW.InfoCount; i++)
            {
                InfoEntry info = FHMain.EBS.DBW.GetInfo(i);
                if (info != null && info.sPath.EndsWith("recipe.html"))
                    num = i;
            }
            Assert.NotEqual(0, num);
            // The two navigation requests use the same file number and offsets, one in each
            // direction. The extract must still be on the page after both.
            FHMain.EBS.insert_extract_alt("nav?<<-" + num + "-0-400-0-200");
            FHMain.EBS.insert_extract_alt("nav?>>-" + num + "-0-400-0-200");
            Assert.Contains("Simmer the pumpkin soup", engine.Page);
        }

        [Fact]
        public void AWordInNoFileGivesTheEmptyResultMessage()
        {
            Assert.Contains("There are no files that match the search terms.", engine.Search(EngineFixture.Query(all: "zeppelin")));
        }

        [Fact]
        public void ASimpleQueryIsSearchedAsItsAdvancedPartsAndMendedWhenMalformed()
        {
            // A simple query with a minus term is turned into an advanced search, with the minus
            // word moved into AdvancedWithout.
            SearchEventArgs search = new SearchEventArgs();
            search.SimpleQuery = "lighthouse -apple";
            FHMain.EBS.G.PerformSearch(search, false, true);
            Assert.Equal(SearchMode.Advanced, search.Mode);
            Assert.Equal("apple", search.AdvancedWithout);
            Assert.Contains("harbour.txt", engine.Page);
            Assert.DoesNotContain("orchard.txt", engine.Page);
            Assert.DoesNotContain("corrected", engine.Page);

            search = new SearchEventArgs();
            // An unclosed quote and a trailing lone minus are dropped from the query, and the page
            // says so.
            search.SimpleQuery = "keeper \"rowed across -";
            FHMain.EBS.G.PerformSearch(search, false, true);
            Assert.Equal("keeper rowed across", search.SimpleQuery);
            Assert.Contains("Errors in your search request have been corrected.", engine.Page);
            Assert.Contains("harbour.txt", engine.Page);
        }

        [Fact]
        public void BracesInAFileNameAreShownAsWritten()
        {
            // Braces have a meaning in rich text, so this checks that they reach the panel's text
            // as written.
            string page = engine.Search(EngineFixture.Query(all: "marigold"));
            Assert.Contains("plan {draft}.txt", page);
            Assert.Contains("A plan of the marigold bed by the garden wall", page);
        }

        [Fact]
        public void ASearchFromALinkOrTheHistoryKeepsTheTextAfterAHyphen()
        {
            // as a results page link or a history entry hands it over
            string[] args = { "GET", "search-1-10?" + EngineFixture.Query(all: "lighthouse", none: "sea-shanty", name: "harb") };
            // ConvertSearchArgs reads the start and end from "search-1-10" and the fields from the
            // query. The hyphen in sea-shanty stays inside the word.
            SearchEventArgs search = FHMain.EBS.G.PerformSearch_ConvertSearchArgs(args);
            Assert.Equal(1, search.SearchStart);
            Assert.Equal(10, search.SearchEnd);
            Assert.Equal("lighthouse", search.AdvancedAll);
            Assert.Equal("sea-shanty", search.AdvancedWithout);
            Assert.Equal("harb", search.AdvancedFilename);
            // An & inside the name field stays part of the name.
            Assert.Equal("q&a", FHMain.EBS.G.PerformSearch_ConvertSearchArgs(new[] { "GET", "search-1-10?" + EngineFixture.Query(name: "q&a") }).AdvancedFilename);
            FHMain.EBS.G.PerformSearch(search, false, false);
            Assert.Contains("harbour.txt", engine.Page);
            Assert.DoesNotContain("orchard.txt", engine.Page);
        }

        [Fact]
        public void TheFileNameSearchTakesPlainTextAndPatternsWithoutAnEndAnchor()
        {
            // The search opens the reader that GetInfoFirst reads through.
            engine.Search(EngineFixture.Query(all: "keeper"));   // the reader open
            DatabaseWrapper dbw = FHMain.EBS.DBW;
            // A second argument of false takes the text as plain text; true takes it as a pattern.
            Assert.EndsWith("orchard.txt", dbw.GetInfoFirst("orch", false).sPath);
            // Each stored name is followed by <number>, as the grep string read in the info
            // database test shows. [^<>]* keeps the match within the path.
            Assert.EndsWith("orchard.txt", dbw.GetInfoFirst("^[^<>]*orchard", true).sPath);
            // plain text is taken as it is, not as a pattern
            Assert.Null(dbw.GetInfoFirst("h.rbour", false));
            Assert.Null(dbw.GetInfoFirst("recipe(", false));
            // a pattern matches in the names, not in the numbers that end them: no name here holds a digit
            Assert.Null(dbw.GetInfoFirst("[0-9]", true));
        }

        [Fact]
        public void ADateSearchFindsTheFilesOfTheStartDayAndNeedsAnOpenDatabase()
        {
            engine.Search(EngineFixture.Query(all: "keeper"));
            DatabaseWrapper dbw = FHMain.EBS.DBW;
            // This is the last tick of the day harbour.txt was modified: the next midnight minus
            // one tick. For example, a file modified at 14:30 gives 23:59:59.9999999 of that same
            // day.
            DateTime lastTick = File.GetLastWriteTime(Path.Combine(engine.Docs, "harbour.txt")).Date.AddDays(1).AddTicks(-1);
            List<string> found = new List<string>();
            // GetInfoFirst takes a from date and a to date, and GetInfoNext continues until it
            // returns null.
            for (InfoEntry e = dbw.GetInfoFirst(lastTick, lastTick); e != null; e = dbw.GetInfoNext(lastTick))
                found.Add(Path.GetFileName(e.sPath));
            Assert.Contains("harbour.txt", found);
            // A wrapper that has not opened any database finds nothing.
            Assert.Null(new DatabaseWrapper().GetInfoFirst(lastTick, lastTick));
        }

        [Fact]
        public void TheInfoDatabaseSectionsReadTheSameAfterAnyOtherRead()
        {
            engine.Search(EngineFixture.Query(all: "keeper"));
            DatabaseWrapper dbw = FHMain.EBS.DBW;
            InfoEntry harbour = null;
            for (int i = 1; i <= dbw.InfoCount; i++)
                if (dbw.GetInfo(i) != null && dbw.GetInfo(i).sPath.EndsWith("harbour.txt"))
                    harbour = dbw.GetInfo(i);
            DatabaseReader reader = new DatabaseReader();
            string version;
            // A second reader is opened on the same info database file. The version it reports is
            // not used.
            Assert.True(reader.Open(dbw.InfoDb, out version));
            try
            {
                // GetInfo is called again before reading each section, and every section must come
                // back the same regardless of which section was read before it.
                reader.GetInfo(harbour.iNum);
                Assert.Contains(harbour.Filename + "<" + harbour.iNum + ">", reader.ReadGrepString());
                reader.GetInfo(harbour.iNum);
                Assert.Contains(reader.ReadFileDatesArray(),
                    d => d.Filenum == harbour.iNum && Math.Abs((d.Modified - harbour.dtWhen).TotalSeconds) < 1);
                reader.GetInfo(harbour.iNum);
                Virtual.VirtualByteArray flags = reader.ReadFileValidFlags();
                // Bit i is in byte i >> 3, at position i & 7, counting from the least significant
                // bit. For example, i = 10 is bit 2 of byte 1.
                for (int i = 0; i < flags.Length * 8; i++)
                    Assert.Equal(dbw.GetFileValidFlag(i), ((flags[i >> 3] >> (i & 7)) & 1) == 1);
                reader.GetInfo(harbour.iNum);
                flags = reader.ReadNumUsedFlags();
                Assert.Equal(0, flags[0] & 1);                  // number 0 is never used
                for (int i = 1; i <= dbw.InfoCount; i++)
                    if (dbw.GetInfo(i) != null && dbw.GetInfo(i).bSrcExists)
                        Assert.Equal(1, (flags[i >> 3] >> (i & 7)) & 1);
            }
            finally
            {
                reader.Close();
            }
        }

        [Fact]
        public void TheIndexFilesCleanupAndRenameLeaveOtherFilesAlone()
        {
            // These names look like index files but have other prefixes or extensions, so cleanup
            // must keep them. t7.il, by contrast, has to go.
            string[] others = { "backup-izz.il.txt", "d1.il.bak", "newsecondary.il.old" };
            foreach (string name in others)
                File.WriteAllText(Path.Combine(engine.App, name), "keep");
            File.WriteAllText(Path.Combine(engine.App, "t7.il"), "a filtered text left by a stopped run");
            Database.CleanupAppDir();
            foreach (string name in others)
                Assert.True(File.Exists(Path.Combine(engine.App, name)), name);
            Assert.False(File.Exists(Path.Combine(engine.App, "t7.il")));

            // an index file that a stopped merge never wrote is not there to rename
            Index.Rename("izd", "izd-renamed");
            Assert.False(File.Exists(Path.Combine(engine.App, "izd-renamed.il")));
            foreach (string name in others)
                File.Delete(Path.Combine(engine.App, name));
        }

        [Fact]
        public void TheRecordsOfADeletedFileAreRemovedFromTheIndex()
        {
            // These are the records the fixture looked up after the run that found draft.txt
            // deleted.
            Assert.NotNull(engine.KeptFileRecords);
            Assert.Null(engine.DeletedFileRecords);
        }

        [Fact]
        public void AnUnregisteredCopyStopsAfterABatchOfNewFiles()
        {
            Assert.True(engine.PairRunStopped);
            // The stopped run left both kestrel files unsearchable, while the earlier index still
            // answers.
            Assert.Contains("There are no files that match the search terms.", engine.Search(EngineFixture.Query(all: "kestrel")));
            Assert.Contains("harbour.txt", engine.Search(EngineFixture.Query(all: "keeper")));
        }

        [Fact]
        public void AWrongRegistrationIsRefused()
        {
            Assert.Equal(Notes.NameCodeTest.MissingName, Notes.cursoryNameCodeTest("", "22222-22222-22222-22222-22222-22222"));
            Assert.Equal(Notes.NameCodeTest.MissingCode, Notes.cursoryNameCodeTest("Ann Lee", ""));
            Assert.Equal(Notes.NameCodeTest.CodeBadFormat, Notes.cursoryNameCodeTest("Ann Lee", "22222-22222"));
            // well formed, but its check bits do not match the bits of the number it spells in base 36
            Assert.Equal(Notes.NameCodeTest.CodeCheckSum, Notes.cursoryNameCodeTest("Ann Lee", "22222-22222-22222-22222-22222-22222"));
            Assert.Equal(Notes.NameCodeTest.CodeCheckSum, Notes.cursoryNameCodeTest("Ann Lee", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-Z0234"));
            // its check bits match, so it goes on to the name check, whose key this copy holds only as a
            // placeholder that is not hex: the check throws rather than let it pass
            Assert.Throws<FormatException>(() => Notes.cursoryNameCodeTest("Ann Lee", "22222-22222-22222-22222-22222-22229"));
            Assert.True(Notes.isBigEndian);
        }

        [Fact]
        public void TheFolderScanFindsAFolderOnTheRootDriveOnLineAndCountsItsFiles()
        {
            // Docs lies on this machine's root drive, so it is online, while a path on Q: is not.
            Assert.True(new LogicalDrives().OnLine(engine.Docs));
            Assert.False(new LogicalDrives().OnLine(@"Q:\docs"));
            // a drive letter is found whichever its case (this machine has none: one is listed as WMI lists it)
            LogicalDrives drives = new LogicalDrives();
            ((Hashtable)typeof(LogicalDrives).GetField("table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(drives))
                .Add("C:", new LogicalDriveInfo("C:", (uint)LogicalDriveType.LocalDisk, 0));
            Assert.True(drives.OnLine(@"C:\docs"));
            Assert.True(drives.OnLine(@"c:\docs"));

            // scan_folders refreshes Builder.Folders. Its first entry is the Docs folder.
            FHMain.EBS.scan_folders();
            Assert.True(FHMain.EBS.Builder.Folders[0].OnLine);
            // Directory.GetFiles counts only the top level of Docs, and that is the count the scan
            // must report.
            Assert.Equal(Directory.GetFiles(engine.Docs).Length, FHMain.EBS.Builder.Folders[0].TotalFiles);
        }

        [Fact]
        public void AFileBelongsToItsFolderAndNotToASiblingWhoseNameBeginsTheSame()
        {
            FHMain.EBS.scan_folders();
            FolderData docs = FHMain.EBS.Builder.Folders[0];
            // Membership needs a separator after the folder name, so Docs2 and Docs-old, which
            // only begin with the same characters, are not part of it.
            Assert.True(docs.Contains(engine.Docs + @"\harbour.txt"));
            Assert.True(docs.Contains(engine.Docs + @"\letters\draft.txt"));
            Assert.False(docs.Contains(engine.Docs + @"2\harbour.txt"));
            Assert.False(docs.Contains(engine.Docs + @"-old\harbour.txt"));
        }
    }

    /// <summary>The builder thread as FHMain starts it, over a folder of its own.</summary>
    [Collection("registry")]
    public class BuilderThreadTests
    {
        [Fact]
        public void AnAutoStartIndexesAtOnceAndAgainEachTimeTheSleepRunsOut()
        {
            using (ProgramFixture program = new ProgramFixture("docs", ".txt"))
            {
                // With a single folder, sFolders holds just that folder's path.
                string docs = FHMain.EBS.sFolders;
                FHMain.EBS.start_server(null);
                File.WriteAllText(Path.Combine(docs, "heron.txt"), "A heron waits in the reeds.");
                FHMain.IndexTimeLimit = false;
                FHMain.IndexSleepTime = 0;                  // the sleep between runs ends at once
                FHMain.AutoRunFirstTime = true;             // started with -auto, the user clicks nothing
                FHMain.EBS.bStartBuild = false;
                // The window object is made without running its constructor, so that DoBuild can
                // be called on it. SuppressFinalize keeps its finalizer from running on fields
                // that were never set. DoBuild is private, so it is reached through reflection.
                FHMain main = (FHMain)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(FHMain));
                GC.SuppressFinalize(main);
                Thread builder = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), main,
                    typeof(FHMain).GetMethod("DoBuild", BindingFlags.NonPublic | BindingFlags.Instance)));
                builder.Start();
                try
                {
                    Assert.True(Found(program, "heron"), "the auto-start run did not index the folder");
                    File.WriteAllText(Path.Combine(docs, "egret.txt"), "An egret wades.");
                    Assert.True(Found(program, "egret"), "no run after the sleep indexed the new file");
                }
                finally
                {
                    // hold the thread in its wait for the hours to index, then end it there
                    FHMain.IndexTimeStart = DateTime.Now.AddDays(1).ToString();
                    FHMain.IndexTimeEnd = DateTime.Now.AddDays(2).ToString();
                    FHMain.IndexTimeLimit = true;
                    FHStatusBar status = program.Window.Controls.OfType<FHStatusBar>().First();
                    for (int i = 0; i < 600 && status.IndexStartTime != FHMain.IndexTimeStart; i++)
                        Thread.Sleep(100);
                    builder.Abort();
                    builder.Join();
                    // These are static settings, so they are put back for the tests that run after
                    // this one.
                    FHMain.IndexTimeLimit = false;
                    FHMain.AutoRunFirstTime = false;
                    FHMain.EBS.finish_server();
                    FHMain.EBS.Efs.Close();
                }
            }
        }

        static bool Found(ProgramFixture program, string word)
        {
            // Up to 300 tries, 100 ms apart, so about 30 seconds before giving up.
            for (int i = 0; i < 300; i++)
            {
                FHMain.EBS.service_request(new string[] { "GET", "search-1-10?" + EngineFixture.Query(all: word) }, "", 0, 200, true);
                if (program.Window.Controls.OfType<FHMainPanel>().First().rtfArea.Text.Contains("Result 1 of 1"))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
