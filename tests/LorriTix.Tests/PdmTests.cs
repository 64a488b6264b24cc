/*
 * Exercises the Sofa.Pdm helpers the modules rely on, each test on a fresh vault. The tests cover
 * dictionary reads and writes with null as delete, card values with file-level and configuration
 * fallback, user and group permission checks, folder chain creation and version numbering on
 * check-in. The last test opens a second vault on a copy of the first vault's folder.
 */
using System.Collections.Generic;
using System.IO;
using EPDM.Interop.epdm;
using Sofa.Pdm;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>The Sofa.Pdm rules the modules rest on, on a stand-in vault in a temporary folder.</summary>
    public class PdmTests
    {
        /// <summary>
        /// Sets one variable for one configuration, where "@" is file level, and closes the file
        /// with true, the same way ModuleHost.CheckIn writes card values.
        /// </summary>
        private static void Write(IEdmFile5 file, string cfg, string variable, object value)
        {
            var e = file.GetEnumeratorVariable("");
            e.SetVar(variable, cfg, ref value, false);
            ((IEdmEnumeratorVariable8)e).CloseFile(true);
        }

        [Fact]
        public void Dictionary_round_trip_and_null_deletes()
        {
            var v = TestVault.Open();
            // A key never written reads as null.
            Assert.Null(PdmVault.DictGet(v, "SofaLorriTix", "license"));

            PdmVault.DictSet(v, "SofaLorriTix", "license", "abc");
            PdmVault.DictSet(v, "SofaLorriTix", "trial.start", "2026");
            Assert.Equal("abc", PdmVault.DictGet(v, "SofaLorriTix", "license"));

            // Setting null removes the key instead of storing a value, so the walk below finds
            // only trial.start.
            PdmVault.DictSet(v, "SofaLorriTix", "license", null);
            Assert.Null(PdmVault.DictGet(v, "SofaLorriTix", "license"));
            var d = PdmVault.Dictionary(v, "SofaLorriTix");
            var keys = new List<string>();
            // Walks the string entries until the position is null; the loop relies on
            // StringGetNextAssoc moving p forward.
            for (var p = d.StringGetFirstPosition(); !p.IsNull; )
            {
                d.StringGetNextAssoc(p, out string k, out _);
                keys.Add(k);
            }
            Assert.Equal(new[] { "trial.start" }, keys);
        }

        [Fact]
        public void File_value_reads_at_sign_then_falls_back_to_default_configuration()
        {
            var v = TestVault.Open();
            var file = TestVault.AddFile(v, v.RootFolder, "p.sldprt");
            // Values go to the empty configuration name and to Cfg1; there is no file-level value
            // yet.
            Write(file, "", "Desc", "from default");
            Write(file, "Cfg1", "Desc", "cfg1");
            // With no file-level value, ReadFile falls back to the value stored under the empty
            // configuration name.
            Assert.Equal("from default", PdmVars.ReadFile(file, "Desc"));
            // A named configuration with no value gives null, with no fallback.
            Assert.Null(PdmVars.ReadFile(file, "Desc", "Cfg2"));

            Write(file, "@", "Desc", "file level");
            // Once a file-level value exists it wins over the fallback.
            Assert.Equal("file level", PdmVars.ReadFile(file, "Desc"));
            Assert.Equal("cfg1", PdmVars.ReadFile(file, "Desc", "Cfg1"));
            // The configurations listed are @ and Cfg1; the empty name is not among them.
            Assert.Equal(new[] { "@", "Cfg1" }, PdmVars.Configurations(file));
        }

        [Fact]
        public void IsAllowed_takes_empty_lists_as_everyone_and_checks_user_and_group()
        {
            var v = TestVault.Open();
            v.AddUser("ayse", "pw");
            v.AddUser("mehmet", "pw");
            v.AddGroup("Design", "ayse");
            var ayse = new EdmVault5();
            ayse.Login("ayse", "pw", v.Name);
            var mehmet = new EdmVault5();
            mehmet.Login("mehmet", "pw", v.Name);
            var none = new List<string>();
            var design = new List<string> { "Design" };

            // Empty user and group lists allow anyone.
            Assert.True(PdmVault.IsAllowed(mehmet, none, none));
            Assert.True(PdmVault.IsAllowed(ayse, none, design));
            // A user outside the listed group is refused unless the user list names him; the next
            // line shows the name match ignores case.
            Assert.False(PdmVault.IsAllowed(mehmet, none, design));
            Assert.True(PdmVault.IsAllowed(mehmet, new List<string> { "MEHMET" }, design));
            // The vault from TestVault.Open is logged in as an administrator, the ordinary user is
            // not.
            Assert.True(PdmVault.IsAdmin(v));
            Assert.False(PdmVault.IsAdmin(mehmet));
        }

        [Fact]
        public void EnsurePath_creates_the_missing_chain_once()
        {
            var v = TestVault.Open();
            // A exists beforehand, so EnsurePath must reuse it and create only B and C.
            var a = v.RootFolder.AddFolder(0, "A", null);

            // Backslash and slash both split the path.
            var c = PdmFolders.EnsurePath(v.RootFolder, "A\\B/C", 0);
            Assert.Equal(Path.Combine(v.RootFolderPath, "A", "B", "C"), c.LocalPath);
            Assert.True(Directory.Exists(c.LocalPath));
            // A second call, backslashes only, finds the same C instead of creating another.
            Assert.Equal(c.ID, v.RootFolder.EnsurePath("A\\B\\C", 0).ID);
            // A trailing separator still finds the folder.
            Assert.Equal(c.ID, v.GetFolderFromPath(v.RootFolderPath + "\\A\\B\\C\\").ID);
            // A holds only B, so nothing was created twice.
            Assert.Equal(new[] { "B" }, new List<IEdmFolder5>(a.SubFolders()).ConvertAll(f => f.Name));
        }

        [Fact]
        public void Check_in_raises_the_version()
        {
            var v = TestVault.Open();
            // A freshly added file starts locked at version 0.
            var file = TestVault.AddFile(v, v.RootFolder, "out.pdf", "one");
            Assert.True(file.IsLocked);
            Assert.Equal(0, file.CurrentVersion);

            // The first check-in unlocks it and gives version 1.
            file.UnlockFile(0, "first", 0, null);
            Assert.False(file.IsLocked);
            Assert.Equal(1, file.CurrentVersion);

            // Checking out again, writing new content and checking in gives version 2.
            file.LockFile(1, 0, 0);
            File.WriteAllText(file.GetLocalPath(1), "two");
            file.UnlockFile(0, "second", 0, null);
            Assert.Equal(2, file.CurrentVersion);
        }

        [Fact]
        public void A_vault_opened_on_the_same_records_sees_them()
        {
            var v = TestVault.Open();
            var folder = PdmFolders.EnsurePath(v.RootFolder, "Projects\\P1", 0);
            var file = TestVault.AddFile(v, folder, "a.sldasm");
            Write(file, "@", "Number", "A-1");
            file.UnlockFile(0, "in", 0, null);
            PdmVault.DictSet(v, "SofaLorriTix.Settings", "AutoPublish", "{}");

            // A copy of the vault folder read afresh stands for a second process opening the folder.
            string copy = Path.Combine(Path.GetTempPath(), "vault-Tcopy-" + Path.GetRandomFileName());
            foreach (string f in Directory.GetFiles(v.RootFolderPath, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to the vault root under the copy folder.
                string to = copy + f.Substring(v.RootFolderPath.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            var other = TestVault.Open(copy);

            var again = other.GetFileFromPath(Path.Combine(copy, "Projects", "P1", "a.sldasm"), out IEdmFolder5 parent);
            // IDs, version, card value and dictionary entry all come back, so all of them are read
            // from the files in the vault folder.
            Assert.Equal(file.ID, again.ID);
            Assert.Equal(folder.ID, parent.ID);
            Assert.Equal(1, again.CurrentVersion);
            Assert.Equal("A-1", PdmVars.ReadFile(again, "Number"));
            Assert.Equal("{}", PdmVault.DictGet(other, "SofaLorriTix.Settings", "AutoPublish"));
        }
    }
}
