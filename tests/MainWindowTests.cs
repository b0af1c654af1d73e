/*
 * Drives the program's main window over the index that EngineFixture builds, through simulated
 * clicks and reflection, and separately checks the preferences file, History and HyperlinkList.
 * MainWindowTests shares one fixture and its window across its tests, so most of them start by
 * showing the simple search and leave the panel that way. MainWindowExitTests and MoveIndexTests
 * build their own program or engine because they dispose the window or move the index. The
 * registry collection stops those three classes from running side by side. Private fields and
 * protected handlers (OnMouseMove, the print events, WndProc) are reached by reflection in place
 * of real input and a printer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Evbedex;
using Evbedex.GUI;
using Evbedex.GUI.Panels;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// The main window over the engine's index (EngineFixture): its search panel,
    /// Back and Forward, the links of the results page, and the preferences file.
    /// </summary>
    [Collection("registry")]
    public class MainWindowTests : IClassFixture<EngineFixture>
    {
        readonly EngineFixture engine;
        readonly FHMainPanel panel;

        public MainWindowTests(EngineFixture engine)
        {
            this.engine = engine;
            // The panel is the first FHMainPanel among the MainForm's direct controls. The window
            // is shown so that its controls count as visible, which Click's filter and
            // PerformClick both need.
            panel = FHMain.EBS.G.Controls.OfType<FHMainPanel>().First();
            FHMain.EBS.G.Show();
        }

        // the button as the user clicks it: only when it is shown and enabled
        void Click(string text)
        {
            // More than one pane can hold a button with the same text, so only the one whose
            // parent pane is visible is picked.
            Button button = All(panel).OfType<Button>().First(b => b.Text == text && b.Parent.Visible);
            button.PerformClick();
        }

        static Control[] All(Control c)
        {
            // Depth-first: each control is followed by all of its descendants.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();
        }

        [Fact]
        public void ASearchTypedIntoThePanelShowsItsHits()
        {
            panel.ShowSearchSimple();
            panel.SimpleQuery = "zeppelin";                  // a short page first
            Click("Search");
            // With no hits the page is short, and its panel height becomes the baseline for the
            // next search.
            Assert.Contains("There are no files", panel.rtfArea.Text);
            int shortPage = panel.Height;
            panel.SimpleQuery = "pumpkin";
            Click("Search");
            Assert.Contains("recipe.html", panel.rtfArea.Text);
            Assert.Contains("Simmer the pumpkin soup", panel.rtfArea.Text);
            Assert.DoesNotContain("harbour.txt", panel.rtfArea.Text);
            // the results area and the panel grow to show the whole page
            Assert.True(panel.Height > shortPage);
            // The top of the last character lies inside the results area, so the page is not cut
            // off.
            Assert.True(panel.rtfArea.GetPositionFromCharIndex(panel.rtfArea.TextLength - 1).Y < panel.rtfArea.Height);
            Assert.True(panel.rtfArea.Bottom <= panel.Height);

            panel.ShowSearchAdvanced();
            // A search needing lighthouse but without apple must keep the harbour file and drop
            // the orchard one.
            panel.AdvancedAll = "lighthouse";
            panel.AdvancedWithout = "apple";
            Click("Search");
            Assert.Contains("harbour.txt", panel.rtfArea.Text);
            Assert.DoesNotContain("orchard.txt", panel.rtfArea.Text);
            // Put back to simple mode for the other tests, which share this window.
            panel.ShowSearchSimple();
        }

        [Fact]
        public void BackAndForwardGoThroughTheSearchesMade()
        {
            panel.ShowSearchSimple();
            panel.SimpleQuery = "pumpkin";
            Click("Search");
            panel.SimpleQuery = "harbour";
            Click("Search");
            // The newest search has nothing after it.
            Assert.False(panel.FwdEnabled);

            Click("< Back");
            Assert.Contains("recipe.html", panel.rtfArea.Text);
            Assert.DoesNotContain("harbour.txt", panel.rtfArea.Text);
            // Back also puts the earlier query back into the query box.
            Assert.Equal("pumpkin", panel.SimpleQuery);
            Assert.True(panel.FwdEnabled);

            Click("Forward >");
            Assert.Contains("harbour.txt", panel.rtfArea.Text);
            Assert.False(panel.FwdEnabled);
        }

        [Fact]
        public void TheLinkUnderTheMouseIsFoundByItsCharacterIndex()
        {
            panel.ShowSearchSimple();
            panel.SimpleQuery = "pumpkin";
            Click("Search");
            FHStatusBar status = FHMain.EBS.G.Controls.OfType<FHStatusBar>().First();
            string page = panel.rtfArea.Text;
            // The file as a link target carries a backslash, while the page shows its path with a
            // forward slash.
            string file = engine.Docs + @"\recipe.html";

            MoveMouseTo(page.IndexOf("Soup") + 1);                  // the title opens the file
            Assert.Equal(file, status.LinkStatusText);
            MoveMouseTo(page.IndexOf(engine.Docs + "/recipe") + 3);  // its path shows its folder
            Assert.NotEqual("", status.LinkStatusText);
            Assert.NotEqual(file, status.LinkStatusText);
            // Assert.StartsWith takes the expected start first, so the folder shown must be a
            // prefix of the file's path.
            Assert.StartsWith(status.LinkStatusText, file);
            MoveMouseTo(page.IndexOf("Result 1 of 1") + 3);         // text that is no link
            Assert.Equal("", status.LinkStatusText);
        }

        [Fact]
        public void AQuickQueryFromTheTrayShowsItsHitsInTheMainWindow()
        {
            MainForm window = FHMain.EBS.G;
            // The window is hidden first, so the quick query itself must bring it back.
            window.Hide();
            NotifyIcon tray = (NotifyIcon)Field(window, "notifyIcon");
            // The tray icon's context menu item is clicked as the user would click it.
            tray.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == "&Quick Query").PerformClick();
            // Exactly one visible quick query form must be open.
            MiniQueryForm quick = Application.OpenForms.OfType<MiniQueryForm>().Single(f => f.Visible);
            quick.Controls.OfType<TextBox>().First().Text = "pumpkin";
            quick.Controls.OfType<Button>().First(b => b.Text == "Search").PerformClick();

            Assert.False(quick.Visible);
            Assert.True(window.Visible);
            // The results page is read through the engine fixture here rather than from the
            // panel's text.
            Assert.Contains("recipe.html", engine.Page);
            Assert.DoesNotContain("harbour.txt", engine.Page);
        }

        [Fact]
        public void TheTitleAndPathLinksHandTheOpenerTheFileAndItsFolder()
        {
            // an opener of the test's own, first on PATH, writes down what it is handed
            string bin = Path.Combine(engine.Docs, "..", "bin");
            string got = Path.Combine(bin, "got");
            Directory.CreateDirectory(bin);
            // The script appends its first argument as one line to got.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + got + "'\n");
            // chmod makes the script runnable, and WaitForExit makes sure that is done before any
            // link is followed.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // ':' is the Unix PATH separator. The old value is restored in finally so later tests
            // get the usual opener.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                panel.ShowSearchSimple();
                panel.SimpleQuery = "keeper";
                Click("Search");
                object linkNav = Field(FHMain.EBS.G, "linkNav");
                // linkNav and its links list are private fields, read through Field.
                HyperlinkList links = (HyperlinkList)Field(linkNav, "links");
                // the requests that a click on the title and on the path makes (LinkNavigation)
                foreach (LinkType type in new[] { LinkType.Open, LinkType.ShowDir })
                {
                    // Single also checks that the keeper page holds exactly one link of each type.
                    Hyperlink link = links.links.Cast<Hyperlink>().Single(l => l.Type == type);
                    // Each link's address is handed to service_request as a GET, the way a click
                    // on it would be.
                    FHMain.EBS.service_request(new string[] { "GET", link.Link }, "", 0, 200, false);
                }
                // Polls up to 100 times at 100 ms each, about 10 s, until both openers have
                // written their line.
                for (int i = 0; i < 100 && !(File.Exists(got) && File.ReadAllLines(got).Length == 2); i++)
                    System.Threading.Thread.Sleep(100);
                // the two openers run side by side, so either may write first
                Assert.Equal(new[] { engine.Docs + "/", engine.Docs + "/harbour.txt" }, File.ReadAllLines(got).OrderBy(l => l, StringComparer.Ordinal));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void PrintingTheResultsDrawsThemPageByPageUntilTheyEnd()
        {
            panel.ShowSearchSimple();
            panel.SimpleQuery = "lighthouse";
            Click("Search");
            // the print job as printDocument runs it, on pages (bitmaps, a pixel to a hundredth of an inch) whose margins hold a few lines
            PrintDocument document = (PrintDocument)Field(FHMain.EBS.G, "printDocument");
            // OnBeginPrint, OnPrintPage and OnEndPrint are protected, so they are invoked by name
            // to run the job's handlers without a printer.
            Action<string, EventArgs> raise = (name, args) => typeof(PrintDocument)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(document, new object[] { args });
            // Left 100, top 100, 627 wide and 60 high. At a pixel to a hundredth of an inch, that
            // is a 0.6-inch band holding only a few lines, so the results must need several pages.
            Rectangle margins = new Rectangle(100, 100, 627, 60);
            raise("OnBeginPrint", new PrintEventArgs());
            List<bool> more = new List<bool>();
            do
            {
                // 827 by 1169 pixels at 100 per inch is 8.27 by 11.69 inches, an A4 sheet.
                Bitmap page = new Bitmap(827, 1169);
                page.SetResolution(100, 100);
                using (page)
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    PrintPageEventArgs args = new PrintPageEventArgs(graphics,
                        margins, new Rectangle(0, 0, 827, 1169), document.DefaultPageSettings);
                    raise("OnPrintPage", args);
                    more.Add(args.HasMorePages);
                    bool drawn = false;
                    // Scans the margin band until it finds a pixel whose red is below 128, meaning
                    // dark text on the white page.
                    for (int y = margins.Top; y < margins.Bottom && !drawn; y++)
                        for (int x = margins.Left; x < margins.Right && !drawn; x++)
                            drawn = page.GetPixel(x, y).R < 128;
                    Assert.True(drawn, "page " + more.Count + " has no text");
                }
            } while (more[more.Count - 1] && more.Count < 20);
            raise("OnEndPrint", new PrintEventArgs());
            // The results overran the first page, and the last page reported no more pages.
            Assert.True(more.Count > 1);
            Assert.False(more[more.Count - 1]);
        }

        /// <summary>A private field of one of the program's objects.</summary>
        static object Field(object owner, string name)
        {
            // GetField on the runtime type finds only fields that type declares. A wrong name
            // gives null, and GetValue's call on it then throws.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        void MoveMouseTo(int charIndex)
        {
            // GetPositionFromCharIndex gives the character's top-left corner, and 2 pixels in
            // lands on the character itself.
            Point p = panel.rtfArea.GetPositionFromCharIndex(charIndex);
            // OnMouseMove is protected, so it is invoked by reflection to raise the same handlers
            // a real mouse move would.
            typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(panel.rtfArea, new object[] { new MouseEventArgs(MouseButtons.None, 0, p.X + 2, p.Y + 2, 0) });
        }
    }

    [Collection("registry")]
    public class MainWindowExitTests
    {
        [Fact]
        public void ExitEndsTheRunWhileClosingTheWindowHidesItToTheTray()
        {
            // A program of its own, since this test disposes the window.
            using (ProgramFixture program = new ProgramFixture("docs", ".txt"))
            {
                MainForm window = program.Window;
                window.Show();

                window.Close();                                 // the title bar's close box, Ctrl+W
                // Closing only hides the window; it is not disposed.
                Assert.False(window.IsDisposed);
                Assert.False(window.Visible);

                window.Show();
                MenuItem file = window.Menu.MenuItems.Cast<MenuItem>().First(m => m.Text == "&File");
                file.MenuItems.Cast<MenuItem>().First(m => m.Text.StartsWith("E&xit")).PerformClick();
                // Exit, unlike Close, disposes the window.
                Assert.True(window.IsDisposed);
                Application.Run(new ApplicationContext());      // the program's run, which ends on Exit's quit message
            }
        }

        [Fact]
        public void TheProgramEndsWithTheSessionAndLetsItEnd()
        {
            using (ProgramFixture program = new ProgramFixture("docs", ".txt"))
            {
                MainForm window = program.Window;
                window.Show();
                // the system asks each window before it logs off or shuts down (WM_QUERYENDSESSION)
                object[] args = { Message.Create(window.Handle, 0x11, IntPtr.Zero, IntPtr.Zero) };
                // WndProc takes its Message by ref, so the Result it sets is copied back into
                // args[0], which is read below.
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
                Application.Run(new ApplicationContext());      // the program's run, which ends on the quit message
                Assert.Equal(new IntPtr(1), ((Message)args[0]).Result);   // not zero, which would refuse the end
                Assert.True(window.IsDisposed);
            }
        }
    }

    [Collection("registry")]
    public class MoveIndexTests
    {
        [Fact]
        public void AnExpiredCopyMovesItsIndexWhereTheUserChoosesAndSearchesItThere()
        {
            // An engine of its own, disposed at the end, since moving the index changes where its
            // files live.
            using (EngineFixture engine = new EngineFixture())
            {
                MenuItem indexing = engine.Window.Menu.MenuItems.Cast<MenuItem>().First(m => m.Text == "&Indexing");
                // the waiting box is for the builder thread, which an expired copy doesn't run: shown, it is closed and the move fails
                DialogTests.Answer<MoveIndexInfoForm>(f => f.Close());
                // The index is moved twice. The second pass starts from where the first left it,
                // because from is read from Constants.sApplicationData each time.
                foreach (string name in new[] { "moved", "moved again" })
                {
                    string from = Constants.sApplicationData;
                    // Target folders sit beside the documents folder and are created before the
                    // dialog is answered.
                    string to = Path.GetFullPath(Path.Combine(engine.Docs, "..", name));
                    Directory.CreateDirectory(to);
                    DialogTests.Answer<MoveIndexForm>(f => {
                        // The only writable text box takes the target folder.
                        f.Controls.OfType<TextBox>().Single(t => !t.ReadOnly).Text = to;
                        f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                    });
                    indexing.MenuItems.Cast<MenuItem>().First(m => m.Text == "&Move Index...").PerformClick();

                    // The index files are at the target.
                    Assert.True(File.Exists(Path.Combine(to, "midador.efs")));
                    Assert.NotEmpty(Directory.GetFiles(to, "*.il"));
                    // No .il file is left at the source, which may be gone altogether.
                    Assert.Empty(Directory.Exists(from) ? Directory.GetFiles(from, "*.il") : new string[0]);
                    // The new location is stored under ApplicationData.
                    Assert.Equal(to, DialogTests.Value("ApplicationData"));
                    // A search still finds the document, now from the moved index.
                    Assert.Contains("harbour.txt", engine.Search(EngineFixture.Query(all: "keeper")));
                }
            }
        }
    }

    public class MainWindowRuleTests
    {
        [Fact]
        public void PreferencesAreWrittenAndReadBackAndMoveWithTheIndex()
        {
            string dir = Path.Combine(Path.GetTempPath(), "midador-prefs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "moved"));
            string file = Path.Combine(dir, "fhprefs.dat");
            try
            {
                FHUserPrefs prefs = new FHUserPrefs(file);
                // A new file starts from the defaults, which include 10 results per page.
                Assert.Equal(10, prefs.ResultsPerPage);
                prefs.FontSize = FHFontSize.Larger;
                prefs.DefaultExtractSize = 400;
                prefs.ApplicationSize = new Size(700, 500);
                prefs.ApplicationLocation = new Point(30, 40);
                // The edit below only takes effect because the setters have already written the
                // file with ResultsPerPage=10 in it.
                File.WriteAllText(file, File.ReadAllText(file).Replace("ResultsPerPage=10", "ResultsPerPage=25"));

                // A fresh instance reads every value back from the file, including the hand edit.
                prefs = new FHUserPrefs(file);
                Assert.Equal(FHFontSize.Larger, prefs.FontSize);
                Assert.Equal(400, prefs.DefaultExtractSize);
                Assert.Equal(new Size(700, 500), prefs.ApplicationSize);
                Assert.Equal(new Point(30, 40), prefs.ApplicationLocation);
                Assert.Equal(25, prefs.ResultsPerPage);

                string moved = Path.Combine(dir, "moved", "fhprefs.dat");
                // SetFile moves the file: the old path is gone and the new one holds the values.
                prefs.SetFile(moved);
                Assert.False(File.Exists(file));
                Assert.Equal(25, new FHUserPrefs(moved).ResultsPerPage);
                Assert.Equal(FHFontSize.Larger, new FHUserPrefs(moved).FontSize);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AValueThatCannotBeReadKeepsItsDefault()
        {
            string file = Path.GetTempFileName();
            // The lines are an unknown font name, a size with only one number, a line without '=',
            // and one readable value.
            File.WriteAllText(file, "FontSize=Huge\nApplicationSize=700\nno equals sign\nDefaultExtractSize=300\n");
            FHUserPrefs prefs = new FHUserPrefs(file);
            // The file is deleted right after the constructor, so every value must be read at
            // construction.
            File.Delete(file);
            Assert.Equal(FHFontSize.Normal, prefs.FontSize);
            // Lines that cannot be read keep their defaults, while a readable line after them is
            // still applied.
            Assert.Equal(new Size(800, 600), prefs.ApplicationSize);
            Assert.Equal(300, prefs.DefaultExtractSize);
        }

        [Fact]
        public void HistoryStopsAtItsEndsAndForgetsTheOldest()
        {
            // The history holds at most three entries.
            History history = new History(3);
            Assert.False(history.HasCurrent());
            history.Add(new HistoryEntry("a", HistoryEntryType.Args));
            Assert.True(history.HasCurrent());
            Assert.False(history.HasBack());
            Assert.False(history.HasForward());

            history.Add(new HistoryEntry("b", HistoryEntryType.Args));
            history.Add(new HistoryEntry("c", HistoryEntryType.Args));
            history.Add(new HistoryEntry("d", HistoryEntryType.Args));   // "a" is dropped
            // With a dropped, the entries are b, c and d, with d current.
            Assert.Equal("c", history.Back().Value);
            Assert.Equal("b", history.Back().Value);
            // b is the oldest entry kept.
            Assert.False(history.HasBack());
            Assert.Equal("c", history.Forward().Value);

            history.Add(new HistoryEntry("e", HistoryEntryType.Args));   // "d" is dropped
            // Adding while c was current discarded d, so the entries are b, c and e, with e
            // current.
            Assert.False(history.HasForward());
            Assert.Equal("c", history.Back().Value);
        }

        [Fact]
        public void ALinkCoversItsCharactersFromItsStartToBeforeItsEnd()
        {
            HyperlinkList links = new HyperlinkList();
            // Add starts a link at a character index and End closes it.
            links.Add(5, "first", LinkType.Open);
            links.End(9);
            links.Add(12, "second", LinkType.ShowDir);
            links.End(20);

            // Index 4 lies before the first link, 9 is the first link's end, and 20 is the second
            // link's end, so none of them falls inside a link.
            Assert.Null(links.Lookup(4));
            Assert.Equal("first", links.Lookup(5).Link);
            Assert.Equal("first", links.Lookup(8).Link);
            Assert.Null(links.Lookup(9));
            Hyperlink second = links.Lookup(19);
            Assert.Equal("second", second.Link);
            // Index is the link's position in the list, counting from 0.
            Assert.Equal(1, second.Index);
            Assert.Null(links.Lookup(20));
            // GetLinkLocation gives the starting character of link number 1.
            Assert.Equal(12, links.GetLinkLocation(1));
            // The last link has no next one.
            Assert.Null(links.GetNextLink(second));
        }
    }
}
