/*
 * Runs an end-to-end check of NativeDeploy.Deploy and Restore against a throwaway registry tree
 * under HKEY_CURRENT_USER and a folder of placeholder macro files. It first seeds one prior user
 * macro and an original Tab0 in three contexts. It then deploys, redeploys, provokes a restore
 * conflict with a later user edit, and runs a full deploy and restore cycle. After that it checks
 * that a matching existing macro is reused and that a missing input folder is rejected. Every
 * failed check throws, so self-test-result.txt is written only when all of them pass; the finally
 * block removes the registry tree and folder either way.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

public static class SelfTest
{
    /// <summary>
    /// Throwing aborts Run at the first failed check, before the PASS file is written.
    /// </summary>
    private static void Assert(bool condition, string msg)
    {
        if (!condition) throw new Exception("TEST FAILED: " + msg);
    }

    public static void Run()
    {
        // A macro element without an enabled attribute counts as enabled; for example, five
        // elements with one marked "false" give 4.
        int expected = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "macros.xml")).Root
            .Elements("macro").Count(e => (string)e.Attribute("enabled") != "false");
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own registry
        // tree and folder.
        string id = Guid.NewGuid().ToString("N");
        string hive = @"Software\MechanicalGearMacrosTest\" + id;
        string input = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-data-" + id);
        Directory.CreateDirectory(input);
        string backup = Path.Combine(input, "backup.xml");
        try
        {
            // A placeholder is written for every manifest entry, disabled ones included.
            foreach (XElement e in XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "macros.xml")).Root.Elements("macro"))
                File.WriteAllText(Path.Combine(input, (string)e.Attribute("file")), "test fixture");
            string[] contexts = { "PartContext", "AssyContext", "DrwContext" };
            foreach (string ctx in contexts)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Interface\CommandManager\" + ctx + @"\Tab0"))
                    k.SetValue("RefName", "Original");
            // Seeds a user macro that matches no manifest entry; the Macro Count of 1 set below
            // matches this single subkey.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros\01 - Macro Folder"))
            {
                k.SetValue("Command Offset", 0);
                k.SetValue("Source Path", "C:\\Unrelated.swp");
                k.SetValue("Project", "UserModule");
                k.SetValue("MacroMethod", "main");
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros")) k.SetValue("Macro Count", 1);
            NativeDeploy.Deploy("TEST", input, hive, backup);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
            {
                // The count is the seeded macro plus each enabled manifest macro, that is expected
                // + 1.
                Assert((int)k.GetValue("Macro Count") == expected + 1, "preserve prior macro count");
                Assert(k.SubKeyCount == expected + 1, "manifest macros appended");
            }
            // A second deploy must add no further subkeys.
            NativeDeploy.Deploy("TEST", input, hive, backup);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
                Assert(k.SubKeyCount == expected + 1, "idempotent");
            // Simulates the user adding a macro after deployment and raising Macro Count past what
            // Deploy left.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros\Later User Macro"))
                k.SetValue("Source Path", "C:\\LaterUserMacro.swp");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros"))
                k.SetValue("Macro Count", expected + 2);
            // Restore is expected to throw on the changed count; the checks below require the
            // later count and macro to survive, only two macro subkeys to remain, the original
            // Tab0 to stay and Tab1 to be gone.
            bool conflict = false; try { NativeDeploy.Restore("TEST", hive, backup); } catch { conflict = true; }
            Assert(conflict, "report changed count");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
            {
                Assert((int)k.GetValue("Macro Count") == expected + 2, "keep later count");
                Assert(k.SubKeyCount == 2, "keep original and later macro");
            }
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Interface\CommandManager\PartContext\Tab0"))
                Assert((string)k.GetValue("RefName") == "Original", "keep original tab");
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Interface\CommandManager\PartContext\Tab1")) Assert(k == null, "remove only new tab");
            // Undoes the simulated user change so the next Restore meets no conflict; the
            // following deploy and restore must end with exactly one macro and a count of 1.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros")) k.SetValue("Macro Count", 1);
            Registry.CurrentUser.DeleteSubKeyTree(hive + @"\User Defined Macros\Later User Macro");
            NativeDeploy.Restore("TEST", hive, backup);
            NativeDeploy.Deploy("TEST", input, hive, backup);
            NativeDeploy.Restore("TEST", hive, backup);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
                Assert(k.SubKeyCount == 1 && (int)k.GetValue("Macro Count") == 1, "exact clean restore");

            // Pointing the seeded macro at the first manifest entry's file and module makes it a
            // match, so after deploy the subkey count must be expected, not expected + 1.
            XElement first = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "macros.xml")).Root.Elements("macro").First();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Defined Macros\01 - Macro Folder"))
            {
                k.SetValue("Source Path", Path.Combine(input, (string)first.Attribute("file")));
                k.SetValue("Project", (string)first.Attribute("module"));
            }
            NativeDeploy.Deploy("TEST", input, hive, backup);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
                Assert(k.SubKeyCount == expected, "reuse existing matching macro");
            // Changing Active Tab Index between deploys must not lead to duplicate macros.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Interface\CommandManager\PartContext"))
                k.SetValue("Active Tab Index", "0");
            NativeDeploy.Deploy("TEST", input, hive, backup);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(hive + @"\User Defined Macros"))
                Assert(k.SubKeyCount == expected, "repeat after selecting another tab");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(hive + @"\User Interface\CommandManager\PartContext"))
                k.SetValue("Active Tab Index", "1");
            NativeDeploy.Restore("TEST", hive, backup);

            // Only the thrown exception is checked here, not the registry state.
            bool missing = false; try { NativeDeploy.Deploy("TEST", Path.Combine(input, "missing"), hive, backup); } catch { missing = true; }
            Assert(missing, "reject missing input before mutation");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-result.txt"),
                "PASS: preserve existing macros/tabs; append enabled manifest macros; repeat deployment; conflict-aware rollback; preserve later user macro; clean restore; reuse existing entry; repeat after tab selection; missing input rejection.\r\n", Encoding.UTF8);
        }
        finally
        {
            // Passing false means no exception is thrown if the tree was never created.
            Registry.CurrentUser.DeleteSubKeyTree(hive, false);
            // Recursive deletion goes ahead only when the folder name still carries this run's id.
            if (Path.GetFileName(input) == "test-data-" + id) Directory.Delete(input, true);
        }
    }
}
