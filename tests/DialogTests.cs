/*
 * Drives the program's dialogs the way a user would and checks where their answers end up: the
 * program's registry key, the engine's settings in FHMain.EBS, and the preferences file. Each test
 * first queues a handler with Answer and then calls the window method that shows the dialog; the
 * asserts after that call only make sense if it returns once the dialog has closed. The handler
 * runs from a timer tick while the dialog is up, fills the controls and clicks the buttons.
 * Registry values are read back through Value. All tests in the class share one MainWindowFixture,
 * so each sees the settings the others left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalreVik;
using Evbedex;
using Evbedex.GUI;
using Microsoft.Win32;
using Xunit;

namespace MidaDorSearch.Tests
{
    /// <summary>The main window over two folders of its own, the first of them chosen.</summary>
    public class MainWindowFixture : ProgramFixture
    {
        /// <summary>
        /// Letters is the folder the program is given at the start. Photos is a sibling folder,
        /// created empty so that the folder chooser has a photos node to check next to it.
        /// </summary>
        public readonly string Letters;
        public readonly string Photos;

        /// <summary>
        /// The relative folder and the space-separated extension list passed here are what the
        /// dialogs open with. The file type test expects exactly .txt and .pdf to be checked.
        /// </summary>
        public MainWindowFixture() : base(Path.Combine("docs", "letters"), ".txt .pdf")
        {
            Letters = Path.Combine(Root, "docs", "letters");
            Photos = Path.Combine(Root, "docs", "photos");
            Directory.CreateDirectory(Photos);
        }

        public override void Dispose()
        {
            // The preferences test switches on the static FHMain.IndexTimeLimit. It is reset here
            // so that a later fixture does not start with an indexing time limit.
            FHMain.IndexTimeLimit = false;
            base.Dispose();
        }
    }

    /// <summary>
    /// xUnit runs test classes that share a collection name one after another, so these tests never
    /// overlap with other classes that use the same registry key and the same static FHMain state.
    /// </summary>
    [Collection("registry")]
    public class DialogTests : IClassFixture<MainWindowFixture>
    {
        readonly MainWindowFixture main;

        public DialogTests(MainWindowFixture main)
        {
            this.main = main;
        }

        /// <summary>Acts on the dialog of type T once it is shown, as its user would.</summary>
        internal static void Answer<T>(Action<T> act) where T : Form
        {
            // This Windows Forms timer ticks through the UI thread's message loop, so the tick can
            // run while the dialog's own loop is running. It checks every 100 ms until the dialog
            // is visible.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // The timer is disposed before act runs, so the handler fires only once. act
                    // can itself show another dialog, as the registration test's nested Answer
                    // does, and the tick must not fire again while that is open.
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }

        static void Click(Form form, string button)
        {
            // The button text has to match exactly, mnemonic ampersand included, as in
            // "&Register". First throws if no button has that text.
            form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Depth first, with each node yielded before its children, so nodes at every level of the
        /// tree are visited.
        /// </summary>
        static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in All(node.Nodes))
                    yield return child;
            }
        }

        /// <summary>
        /// A value of the program's key, read through a writable handle: under Mono, closing a read-only key
        /// (as the window's disk usage thread does) blanks every other read-only key of that name that is open.
        /// </summary>
        internal static object Value(string name)
        {
            // If the key does not exist, OpenSubKey returns null and the next line throws.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(ProgramFixture.Key, true);
            // GetValue returns null for a name that was never written, and the registration test
            // relies on that.
            object value = rk.GetValue(name);
            rk.Close();
            return value;
        }

        [Fact]
        public void ChosenFoldersReachTheRegistryAndTheEngine()
        {
            // the chooser opens with the registry's folder checked; the user adds its sibling
            Answer<FolderChooserForm>(f => {
                // Single throws unless exactly one node is checked, so this also asserts that the
                // chooser opened with only the registry's folder checked.
                TreeNode letters = All(f.Controls.OfType<TreeView>().First().Nodes).Single(n => n.Checked);
                letters.Parent.Nodes.Cast<TreeNode>().Single(n => n.Text == "photos").Checked = true;
                Click(f, "OK");
            });
            main.Window.ShowFolderChooser(false);

            // Folders are stored joined by '|' in tree order, which puts letters before photos.
            Assert.Equal(main.Letters + "|" + main.Photos, Value("Folders"));
            // The pipe is escaped because Regex.Split takes a pattern.
            Assert.Equal(new[] { main.Letters, main.Photos }, System.Text.RegularExpressions.Regex.Split(FHMain.EBS.sFolders, "\\|"));
            Assert.True(FHMain.EBS.bStartBuild);
        }

        [Fact]
        public void ChosenFileTypesReachTheRegistryAndTheEngine()
        {
            Answer<ExtChooserForm>(f => {
                CheckedListBox types = f.Controls.OfType<CheckedListBox>().First();
                Assert.Equal(new object[] { ".txt", ".pdf" }, types.CheckedItems.Cast<object>());
                types.SetItemChecked(types.Items.IndexOf(".pdf"), false);
                types.SetItemChecked(types.Items.IndexOf(".htm"), true);
                Click(f, "OK");
            });
            main.Window.ShowExtChooser(false);

            Assert.Equal(".txt .htm", Value("Extensions"));
            // The keys are extensions without the leading dot. They are sorted before comparing
            // because a hashtable gives its keys in no fixed order.
            Assert.Equal(new[] { "htm", "txt" }, new FileInfoDB(FHMain.EBS.sExtensions).hsExtensions.Keys.Cast<string>().OrderBy(k => k));
            Assert.True(FHMain.EBS.bStartBuild);
        }

        [Fact]
        public void PreferencesReachTheUserPrefsAndTheRegistry()
        {
            Answer<PreferencesForm>(f => {
                f.Controls.OfType<ComboBox>().First().SelectedItem = "Smaller";
                f.Controls.OfType<NumericUpDown>().First().Value = 500;     // extract size
                f.Controls.OfType<NumericUpDown>().Last().Value = 45;       // minutes between runs
                f.Controls.OfType<CheckBox>().First(c => c.Text == "Index only between").Checked = true;
                Click(f, "OK");
            });
            main.Window.ShowPreferences();

            // A new FHUserPrefs reads the file again, so the values are checked as they were
            // saved, not as some object holds them in memory.
            FHUserPrefs prefs = new FHUserPrefs(main.App + @"\fhprefs.dat");
            Assert.Equal(500, prefs.DefaultExtractSize);
            Assert.Equal(FHFontSize.Smaller, prefs.FontSize);
            Assert.Equal(45, Value("IndexSleepTime"));
            // Concatenating with "" turns the stored value into a string, which bool.Parse accepts
            // as "True" or "true".
            Assert.True(bool.Parse("" + Value("IndexTimeLimit")));
            Assert.Equal(45, FHMain.IndexSleepTime);
            Assert.True(FHMain.IndexTimeLimit);
        }

        /// <summary>
        /// Each row gives a name, a code, and words that the information dialog must contain for
        /// that refusal.
        /// </summary>
        [Theory]
        [InlineData("", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-ZABC1", "enter your name")]
        [InlineData("Ada Lovelace", "", "enter your registration code")]
        [InlineData("Ada Lovelace", "ABCDE-12345", "six groups of five")]
        [InlineData("Ada Lovelace", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-ZABC0", "not valid")]          // check sum
        [InlineData("Ada Lovelace", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY-ZABC1", "registration code")]  // check sum good, not this name's
        public void AWrongRegistrationIsRefusedInWordsAndNothingIsWritten(string name, string code, string words)
        {
            // This snapshot is compared at the end to show that the failed attempt changed
            // nothing.
            Notes.UserNote before = Notes.QuickCheck();
            string said = null;
            Answer<RegisterForm>(f => {
                TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = name;
                boxes[1].Text = code;
                // The nested handler is queued before the Register click, so its timer is already
                // running when the click opens the information dialog. The click returns once that
                // dialog is closed, and only then is the register form closed.
                Answer<InformationForm>(i => { said = i.ShowText; Click(i, "OK"); });
                Click(f, "&Register");
                f.Close();
            });
            main.Window.ShowRegister();

            Assert.Contains(words, said);
            Assert.DoesNotContain("Thank you", said);
            Assert.Null(Value("RegName"));
            Assert.Null(Value("RegCode"));
            Assert.Equal(before, Notes.QuickCheck());
        }
    }
}
