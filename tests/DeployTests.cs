/*
 * These xUnit tests drive NativeDeploy three ways: through its command line, through its window,
 * and through direct calls to Deploy and Restore, all against the current user's registry. Helpers
 * build a fake hive whose three CommandManager contexts each hold Tab0 with RefName "Original".
 * They also snapshot a key tree as one sorted string and create temporary folders of placeholder
 * .swp files. Each test builds its hive and folder, deploys, checks the tabs and buttons,
 * restores, and compares the snapshot with the one taken before. Its finally block always cleans
 * up.
 */
using System;using System.IO;using System.Linq;using System.Windows.Forms;using System.Xml.Linq;using Microsoft.Win32;using Xunit;
// Every test here touches the registry or macros.xml, so they stay in one class and never run in parallel.
public class DeployTests {
 static readonly string Dir=AppDomain.CurrentDomain.BaseDirectory; static readonly string[] Contexts={"PartContext","AssyContext","DrwContext"};
 /// <summary>
 /// Recursive snapshot: a key's values come sorted by name as "name=value;", then each subkey as
 /// "[name]" plus its own dump. A missing key yields "", so two dumps match only when the trees are
 /// identical. For example, a Tab0 holding only RefName=Original yields "RefName=Original;".
 /// </summary>
 static string Dump(string path){using(var k=Registry.CurrentUser.OpenSubKey(path))return k==null?"":string.Concat(k.GetValueNames().OrderBy(n=>n).Select(n=>n+"="+k.GetValue(n)+";"))+string.Concat(k.GetSubKeyNames().OrderBy(n=>n).Select(n=>"["+n+"]"+Dump(path+@"\"+n)));}
 static object Value(string path,string name){using(var k=Registry.CurrentUser.OpenSubKey(path))return k==null?null:k.GetValue(name);}
 /// <summary>
 /// The GUID makes each folder unique under the temp path. Every file gets the same text, so only
 /// the file names matter to the deployer.
 /// </summary>
 static string Folder(params string[] files){var f=Path.Combine(Path.GetTempPath(),"nd-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(f);foreach(var n in files)File.WriteAllText(Path.Combine(f,n),"test fixture");return f;}
 /// <summary>
 /// Returns root unchanged so the call can be chained.
 /// </summary>
 static string Hive(string root){foreach(var c in Contexts)using(var k=Registry.CurrentUser.CreateSubKey(root+@"\User Interface\CommandManager\"+c+@"\Tab0"))k.SetValue("RefName","Original");return root;}
 // Removes what a test made: its keys, its folder and the journals of the test version SOLIDWORKS 2099.
 static void Clean(string root,string folder){Registry.CurrentUser.DeleteSubKeyTree(root,false);Directory.Delete(folder,true);var store=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MechanicalGearMacros","NativeDeploy");if(Directory.Exists(store))foreach(var f in Directory.GetFiles(store,"*2099.xml*"))File.Delete(f);}
 /// <summary>
 /// A random key under a test-only branch keeps tests from sharing a hive. The direct calls then
 /// pass "TEST" as the version.
 /// </summary>
 static string TestHive(){return Hive(@"Software\MechanicalGearMacrosTest\"+Guid.NewGuid().ToString("N"));}

 [Fact] public void SelfTestPasses(){Assert.Equal(0,NativeDeploy.Main(new[]{"--self-test"}));Assert.StartsWith("PASS",File.ReadAllText(Path.Combine(Dir,"self-test-result.txt")));}

 /// <summary>
 /// This test uses the real SolidWorks branch because the command line takes a version name and
 /// resolves it under Software\SolidWorks.
 /// </summary>
 [Fact] public void CommandLineDeploysAndRestoresVersionNamedAsHostWritesIt(){string root=@"Software\SolidWorks\SOLIDWORKS 2099",folder=Folder("SpurGear.swp","HelicalGear.swp"),result=Path.Combine(folder,"result.txt");
  try{Hive(root);string before=Dump(root);
   // The arguments are mode, version, folder and result file. Two .swp files give a deployed count
   // of 2.
   Assert.Equal(0,NativeDeploy.Main(new[]{"--deploy","SOLIDWORKS 2099",folder,result}));Assert.Contains("已部署 2 个",File.ReadAllText(result));
   // Each context gets Tab1 beside the stock Tab0, and the button values in GB0 run up by one per
   // macro.
   foreach(var c in Contexts){string tab=root+@"\User Interface\CommandManager\"+c+@"\Tab1";Assert.Equal("机械齿轮宏",Value(tab,"RefName"));Assert.Equal("2,33639",Value(tab+@"\GB0","Btn0"));Assert.Equal("2,33640",Value(tab+@"\GB0","Btn1"));}
   // A second deploy of the same version still exits 0 but reports a different message.
   Assert.Equal(0,NativeDeploy.Main(new[]{"--deploy","SOLIDWORKS 2099",folder,result}));Assert.Contains("已经部署",File.ReadAllText(result));
   Assert.Equal(0,NativeDeploy.Main(new[]{"--restore","SOLIDWORKS 2099",folder,result}));Assert.Contains("已还原",File.ReadAllText(result));Assert.Equal(before,Dump(root));
   // 2098 has no hive, so the exit code is 1 and the cause goes to last-error.txt in the base
   // directory, not to the result file.
   Assert.Equal(1,NativeDeploy.Main(new[]{"--deploy","SOLIDWORKS 2098",folder,result}));Assert.Contains("未找到版本",File.ReadAllText(Path.Combine(Dir,"last-error.txt")));}
  finally{Clean(root,folder);}}

 [Fact] public void WindowDeploysAndRestoresCheckedVersion(){string root=@"Software\SolidWorks\SOLIDWORKS 2099",folder=Folder("SpurGear.swp","HelicalGear.swp");var logs=new string[2];
  // Runs once the window is idle: checks only the test's version, clicks deploy then restore, and closes; a re-entry (from an error box) closes every window.
  EventHandler idle=null;bool started=false;idle=(s,e)=>{if(started){foreach(var o in Application.OpenForms.Cast<Form>().ToArray())o.Close();return;}started=true;var f=Application.OpenForms[0];var list=f.Controls.OfType<CheckedListBox>().Single();var boxes=f.Controls.OfType<TextBox>().ToArray();var buttons=f.Controls.OfType<Button>().ToArray();
   // Every other listed version is unchecked, so only 2099 is touched even if real versions exist
   // on the machine.
   for(int i=0;i<list.Items.Count;i++)list.SetItemChecked(i,string.Equals((string)list.Items[i],"SOLIDWORKS 2099",StringComparison.OrdinalIgnoreCase));boxes[0].Text=folder;
   // The log box is read after each click. The handler is removed before Close so it does not run
   // again.
   buttons[1].PerformClick();logs[0]=boxes[2].Text;buttons[2].PerformClick();logs[1]=boxes[2].Text;Application.Idle-=idle;f.Close();};
  // Main with no arguments shows the window and returns only after it closes.
  try{Hive(root);string before=Dump(root);Application.Idle+=idle;Assert.Equal(0,NativeDeploy.Main(new string[0]));
   Assert.Contains("已部署 2 个",logs[0]);Assert.Contains("已还原",logs[1]);Assert.Equal(before,Dump(root));}
  finally{Application.Idle-=idle;Clean(root,folder);}}

 /// <summary>
 /// The test rewrites the shared macros.xml, so its original text is kept and written back in
 /// finally.
 /// </summary>
 [Fact] public void UpgradeAppendsNewMacroToOwnedTabAndRestores(){string hive=TestHive(),folder=Folder("SpurGear.swp","HelicalGear.swp"),backup=Path.Combine(folder,"backup.xml"),manifest=Path.Combine(Dir,"macros.xml"),original=File.ReadAllText(manifest);
  try{string before=Dump(hive);NativeDeploy.Deploy("TEST",folder,hive,backup);
   // A third enabled macro entry is added, along with its file in the folder.
   var m=XDocument.Parse(original);m.Root.Add(new XElement("macro",new XAttribute("file","RackGear.swp"),new XAttribute("module","RackGear1"),new XAttribute("method","main")));m.Save(manifest);File.WriteAllText(Path.Combine(folder,"RackGear.swp"),"test fixture");
   Assert.StartsWith("TEST：已升级为 3 ",NativeDeploy.Deploy("TEST",folder,hive,backup));
   // The third button gets the next value after the first two, and the existing buttons keep
   // theirs.
   foreach(var c in Contexts){string gb=hive+@"\User Interface\CommandManager\"+c+@"\Tab1\GB0";Assert.Equal(new object[]{"2,33639","2,33640","2,33641"},new[]{"Btn0","Btn1","Btn2"}.Select(n=>Value(gb,n)).ToArray());}
   Assert.Equal(3,Value(hive+@"\User Defined Macros","Macro Count"));
   // One backup file undoes both the first deploy and the upgrade.
   NativeDeploy.Restore("TEST",hive,backup);Assert.Equal(before,Dump(hive));
   // An upgrade that fails (no offset left below 1000) after Macro Count was changed reports its own cause, not only the rollback's conflict.
   var rack=m.Root.Elements("macro").Last();rack.SetAttributeValue("enabled","false");m.Save(manifest);NativeDeploy.Deploy("TEST",folder,hive,backup);rack.SetAttributeValue("enabled",null);m.Save(manifest);
   // These values are written after the last deploy, under the same User Defined Macros key that
   // the next deploy reads.
   using(var k=Registry.CurrentUser.CreateSubKey(hive+@"\User Defined Macros\Later User Macro"))k.SetValue("Command Offset",999);using(var k=Registry.CurrentUser.CreateSubKey(hive+@"\User Defined Macros"))k.SetValue("Macro Count",1001);
   // ThrowsAny accepts any exception type, so only the message text is checked.
   Assert.Contains("超出本部署器支持范围",Assert.ThrowsAny<Exception>(()=>NativeDeploy.Deploy("TEST",folder,hive,backup)).Message);}
  finally{File.WriteAllText(manifest,original);Clean(hive,folder);}}

 [Fact] public void MovedTabIsFoundAgainAndRestored(){string hive=TestHive(),folder=Folder("SpurGear.swp","HelicalGear.swp"),backup=Path.Combine(folder,"backup.xml"),part=hive+@"\User Interface\CommandManager\PartContext";
  try{NativeDeploy.Deploy("TEST",folder,hive,backup);
   // Copies the values of Tab1 and its GB0 into Tab4, keeping each value's kind. This makes the
   // deployed tab appear to have moved.
   foreach(var sub in new[]{"",@"\GB0"})using(var from=Registry.CurrentUser.OpenSubKey(part+@"\Tab1"+sub))using(var to=Registry.CurrentUser.CreateSubKey(part+@"\Tab4"+sub))foreach(var n in from.GetValueNames())to.SetValue(n,from.GetValue(n),from.GetValueKind(n));
   Registry.CurrentUser.DeleteSubKeyTree(part+@"\Tab1");
   // The redeploy locates the tab at Tab4, reports it as already deployed, and writes a relocation
   // element to the journal.
   Assert.Contains("已经部署",NativeDeploy.Deploy("TEST",folder,hive,backup));Assert.NotEmpty(XDocument.Load(backup).Root.Elements("relocation"));
   // After restore, Tab4 is gone and the stock Tab0 is unchanged.
   NativeDeploy.Restore("TEST",hive,backup);Assert.Equal("",Dump(part+@"\Tab4"));Assert.Equal("Original",Value(part+@"\Tab0","RefName"));}
  finally{Clean(hive,folder);}}

 /// <summary>
 /// Unlisted.swp has no entry in macros.xml.
 /// </summary>
 [Fact] public void RejectsUnlistedMacroAndUnsafeJournalBeforeWriting(){string hive=TestHive(),folder=Folder("SpurGear.swp","HelicalGear.swp","Unlisted.swp"),backup=Path.Combine(folder,"backup.xml");
  try{string before=Dump(hive);
   Assert.Contains("尚未配置入口",Assert.ThrowsAny<Exception>(()=>NativeDeploy.Deploy("TEST",folder,hive,backup)).Message);
   // This hand-made journal names the test hive as its root but records a change outside it.
   new XDocument(new XElement("deployment",new XAttribute("root",hive),new XAttribute("status","installed"),new XElement("change",new XAttribute("path",@"Software\Elsewhere"),new XAttribute("name","X")))).Save(backup);
   Assert.Contains("备份包含非部署路径",Assert.ThrowsAny<Exception>(()=>NativeDeploy.Restore("TEST",hive,backup)).Message);
   // Neither rejection wrote anything to the hive.
   Assert.Equal(before,Dump(hive));}
  finally{Clean(hive,folder);}}
}
