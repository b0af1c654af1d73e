using System;
using System.IO;
using CalreVik;
using Evbedex;
using Evbedex.GUI;
using Microsoft.Win32;

namespace MidaDorSearch.Tests
{
    /// <summary>
    /// The engine and its main window as FHMain.Main and the FHMain constructor set them up, over a folder
    /// of the fixture's own. The copy is unregistered: the registry values it writes are the installer's and
    /// the user's choices, never a registration or an evaluation date, and they are put back afterwards.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// The restore in Dispose works on this same key, so both must stay in step if it changes.
        /// </summary>
        public const string Key = @"Software\MidaDor\MidaDorSearch";
        /// <summary>
        /// Values the fixture never sets are saved too, so whatever a test makes the program write
        /// to them is undone.
        /// </summary>
        static readonly string[] Names = { "ApplicationData", "Folders", "Extensions", "AllowBuild", "MainWindowHandle",
            "IndexTimeLimit", "IndexTimeStart", "IndexTimeEnd", "IndexSleepTime", "RegName", "RegCode" };
        /// <summary>
        /// A null entry means the value was absent, and Dispose deletes it rather than writing
        /// null.
        /// </summary>
        readonly object[] saved = new object[Names.Length];
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "midador-" + Guid.NewGuid().ToString("N"));
        public readonly string App;
        public readonly MainForm Window;

        /// <param name="folder">the folder to index, under the fixture's own</param>
        public ProgramFixture(string folder, string extensions)
        {
            App = Path.Combine(Root, "app");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Path.Combine(Root, folder));

            RegistryKey rk = Registry.CurrentUser.CreateSubKey(Key);
            for (int i = 0; i < Names.Length; i++)
                saved[i] = rk.GetValue(Names[i]);
            rk.SetValue("ApplicationData", App);
            rk.SetValue("Folders", Path.Combine(Root, folder));
            rk.SetValue("Extensions", extensions);
            rk.SetValue("AllowBuild", "True");
            rk.Close();

            // Runs before the window is built, which reads Notes.isBigEndian.
            Notes.Check();
            Constants.CancelBuild = false;                  // as in a new process: an earlier window's exit set it
            Constants.sApplicationData = App;
            FHMain.EBS = new SearchEngine();
            Window = new MainForm(Notes.isBigEndian);
            // The engine exists before the window and learns it only afterwards, the order the
            // constructor expects.
            FHMain.EBS.G = Window;
        }

        public virtual void Dispose()
        {
            // The window goes before its folder is deleted.
            Window.Dispose();
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(Key);
            for (int i = 0; i < Names.Length; i++)
            {
                if (saved[i] == null)
                    rk.DeleteValue(Names[i], false);
                else
                    rk.SetValue(Names[i], saved[i]);
            }
            rk.Close();
            Directory.Delete(Root, true);
        }
    }
}
