using System;
using System.IO;
using EPDM.Interop.epdm;
using LorriTix.Host;

namespace PdmHostExample
{
    /// <summary>
    /// Does the PDM client's part on a stand-in vault: opens the vault kept in the given folder, creates the
    /// add-in, prints the commands and hooks it registers, then sends it the command id given, with the
    /// given vault files selected.
    /// Usage: PdmHostExample &lt;vault folder&gt; [command id [file path ...]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: PdmHostExample <vault folder> [command id [file path ...]]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            string name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);
            // The stand-in finds its vaults through this setting, as the client finds its vault views.
            Environment.SetEnvironmentVariable("EPDM_VAULTS", name + "=" + folder);
            var vault = new EdmVault5();
            vault.LoginAuto(name, 0);
            Console.WriteLine("vault " + vault.Name + " at " + vault.RootFolderPath);

            IEdmAddIn5 addIn;
            try
            {
                addIn = new PdmAddIn();
            }
            catch (Exception ex)
            {
                Console.WriteLine("the add-in could not be created: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
            var info = new EdmAddInInfo();
            var commands = new EdmCmdMgr();
            addIn.GetAddInInfo(ref info, vault, commands);
            Console.WriteLine(info.mbsAddInName + " " + info.mlAddInVersion + ": " + info.mbsDescription);
            foreach (var c in commands.Commands)
                Console.WriteLine("command " + c.mlCmdID + "  " + c.mbsMenuString);
            foreach (var h in commands.Hooks)
                Console.WriteLine("hook " + h);
            if (args.Length < 2) return 0;

            var data = new EdmCmdData[args.Length - 2];
            for (int i = 2; i < args.Length; i++)
            {
                var file = vault.GetFileFromPath(Path.GetFullPath(args[i]), out IEdmFolder5 parent);
                if (file == null)
                {
                    Console.WriteLine("not in the vault: " + args[i]);
                    return 2;
                }
                data[i - 2] = new EdmCmdData { mbsStrData1 = file.GetLocalPath(parent.ID), mlObjectID1 = file.ID, mlObjectID2 = parent.ID };
            }
            var cmd = new EdmCmd
            {
                mpoVault = vault,
                meCmdType = EdmCmdType.EdmCmd_Menu,
                mlCmdID = int.Parse(args[1]),
                mlCurrentFolderID = data.Length > 0 ? data[0].mlObjectID2 : vault.RootFolder.ID,
            };
            addIn.OnCmd(ref cmd, ref data);
            Console.WriteLine("command " + cmd.mlCmdID + " done" + (cmd.mbCancel != 0 ? " (cancelled)" : ""));
            return 0;
        }
    }
}
