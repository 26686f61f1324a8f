/*
 * Installs and removes macro buttons for installed SolidWorks versions by editing their per-user
 * registry settings, and keeps an XML journal of every write so the changes can be undone. Deploy
 * checks the macro folder and macros.xml, then adds a numbered macro folder for each enabled
 * macro, and adds a tab with one button per macro in the part, assembly and drawing contexts.
 * Every registry write goes through Set, which records the old and new value and saves the journal
 * before it writes. Restore reads that journal backwards and puts back the recorded values. It
 * skips any value that was changed after deployment.
 */
using System;using System.Collections.Generic;using System.Collections.Concurrent;using System.Diagnostics;using System.Drawing;using System.Globalization;using System.IO;using System.Linq;using System.Reflection;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Windows.Forms;using System.Xml.Linq;using Microsoft.Win32;
public class NativeDeploy {
 const string BaseKey=@"Software\SolidWorks"; const string Caption="机械齿轮宏";
 /// <summary>
 /// Each version's journal is stored here as "&lt;version&gt;.xml", outside the program folder.
 /// </summary>
 static string AppDir=AppDomain.CurrentDomain.BaseDirectory; static string Store=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MechanicalGearMacros","NativeDeploy");
 /// <summary>
 /// Returns an empty list when the SolidWorks key is missing; only subkeys named like "SOLIDWORKS
 /// 2024" are kept, sorted by name.
 /// </summary>
 public static List<string> Versions(){using(var k=Registry.CurrentUser.OpenSubKey(BaseKey))return k==null?new List<string>():k.GetSubKeyNames().Where(n=>Regex.IsMatch(n,@"^SOLIDWORKS 20\d{2}$",RegexOptions.IgnoreCase)).OrderBy(n=>n).ToList();}
 static string Key(string version){return BaseKey+"\\"+version;} static string Backup(string version){return Path.Combine(Store,version+".xml");}
 /// <summary>
 /// The last four characters of each version name are parsed as a year. A running SLDWORKS process
 /// is mapped to a year as file major version plus 1992, so major 28 gives 2020. If that version
 /// cannot be read, it stays 0 and the error asks the user to close every instance.
 /// </summary>
 public static void CheckClosed(IEnumerable<string> versions){var set=versions.Select(v=>int.Parse(v.Substring(v.Length-4))).ToList();
  foreach(var p in Process.GetProcessesByName("SLDWORKS")){int version=0;try{version=p.MainModule.FileVersionInfo.FileMajorPart+1992;}catch{}if(version==0||set.Contains(version))throw new Exception("请先保存文件并关闭 "+(version==0?"所有 SolidWorks":"SolidWorks "+version)+"，然后重新点击部署或还原。程序不会关闭您的文档。");}}
 /// <summary>
 /// Returns null when the key or value is absent, with the kind left as String. The value name is
 /// matched case-insensitively, and expandable strings come back unexpanded so they round-trip
 /// exactly.
 /// </summary>
 static object Read(string path,string name,out RegistryValueKind kind){kind=RegistryValueKind.String; using(var k=Registry.CurrentUser.OpenSubKey(path)) {if(k==null||!k.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return null; kind=k.GetValueKind(name); return k.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);}}
 static string Str(string path,string name){RegistryValueKind k;object v=Read(path,name,out k); return v==null?null:Convert.ToString(v);}
 static string[] Children(string path){using(var k=Registry.CurrentUser.OpenSubKey(path))return k==null?new string[0]:k.GetSubKeyNames();}
 /// <summary>
 /// Turns a registry value into a journal element: exists=false with empty text for null, otherwise
 /// the kind name and invariant-culture text.
 /// </summary>
 static XElement Val(string name,object value,RegistryValueKind kind){return new XElement(name,new XAttribute("exists",value!=null),new XAttribute("kind",kind),value==null?"":Convert.ToString(value,CultureInfo.InvariantCulture));}
 /// <summary>
 /// A missing value matches only a record saying it did not exist. A present value must match the
 /// recorded kind name and text exactly.
 /// </summary>
 static bool Matches(string path,string name,XElement val){RegistryValueKind actual;object value=Read(path,name,out actual); if(value==null)return !(bool)val.Attribute("exists"); return (bool)val.Attribute("exists")&&actual.ToString()==(string)val.Attribute("kind")&&Convert.ToString(value,CultureInfo.InvariantCulture)==val.Value;}
 static void WriteRaw(string path,string name,XElement val){
  // A record of a value that did not exist means deleting it, and a missing key or value is not an
  // error.
  if(!(bool)val.Attribute("exists")){using(var k=Registry.CurrentUser.OpenSubKey(path,true)){if(k!=null)k.DeleteValue(name,false);} return;}
  // Only DWord text is parsed back to an int; every other kind is written with the element text as
  // it stands.
  var kind=(RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),(string)val.Attribute("kind")); object value=kind==RegistryValueKind.DWord?(object)int.Parse(val.Value):val.Value;
  using(var k=Registry.CurrentUser.CreateSubKey(path)) { k.SetValue(name,value,kind); }
 }
 /// <summary>
 /// Journaled write. If the value is already as wanted, nothing is recorded. The first change to a
 /// path and name keeps the true original as "before". A later change to the same value, during an
 /// upgrade, replaces "after" and keeps the value it overwrote as "previous". This lets Restore
 /// recognise either one. The journal is saved before the registry write, so an interrupted run
 /// still has a record of what it was about to change.
 /// </summary>
 static void Set(XDocument journal,string backup,string path,string name,object value,RegistryValueKind kind){
  RegistryValueKind oldKind; object old=Read(path,name,out oldKind); var after=Val("after",value,kind);
  if(Matches(path,name,after))return;
  var change=journal.Root.Elements("change").SingleOrDefault(e=>string.Equals((string)e.Attribute("path"),path,StringComparison.OrdinalIgnoreCase)&&string.Equals((string)e.Attribute("name"),name,StringComparison.OrdinalIgnoreCase));
  if(change==null){change=new XElement("change",new XAttribute("path",path),new XAttribute("name",name),Val("before",old,oldKind),after);journal.Root.Add(change);}
  else{change.Element("after").ReplaceWith(after);change.Elements("previous").Remove();change.Add(Val("previous",old,oldKind));}
  SaveJournal(journal,backup);
  WriteRaw(path,name,after);
 }
 /// <summary>
 /// Writes to a .tmp file first, then swaps it in with File.Replace or File.Move, so the journal is
 /// never rewritten in place.
 /// </summary>
 static void SaveJournal(XDocument journal,string backup){Directory.CreateDirectory(Path.GetDirectoryName(backup));var temp=backup+".tmp";journal.Save(temp);if(File.Exists(backup))File.Replace(temp,backup,null);else File.Move(temp,backup);}
 /// <summary>
 /// Records a key only if it does not exist yet and is not already listed, so Restore later deletes
 /// only keys this program created. The key itself is created later, by CreateSubKey in WriteRaw.
 /// </summary>
 static void MarkNewKey(XDocument j,string backup,string path){using(var existing=Registry.CurrentUser.OpenSubKey(path))if(existing!=null)return;if(!j.Root.Elements("newKey").Any(e=>(string)e.Attribute("path")==path)){j.Root.Add(new XElement("newKey",new XAttribute("path",path)));SaveJournal(j,backup);}}
 /// <summary>
 /// Every journal path must be the version's User Defined Macros key, something under it, or
 /// something under CommandManager; anything else stops the run.
 /// </summary>
 static void AssertSafe(string path,string versionRoot){if(!string.Equals(path,versionRoot+@"\User Defined Macros",StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(versionRoot+@"\User Defined Macros\",StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(versionRoot+@"\User Interface\CommandManager\",StringComparison.OrdinalIgnoreCase))throw new Exception("备份包含非部署路径，已停止。");}
 /// <summary>
 /// Hashes a canonical form of the manifest: its version and each macro's file, module, method and
 /// enabled flag, with defaults filled in. Other attributes and the XML formatting do not affect
 /// the uppercase SHA-256 hex string.
 /// </summary>
 static string Signature(XDocument manifest){var t=new XElement("macros",new XAttribute("version",(string)manifest.Root.Attribute("version")??"1"),manifest.Root.Elements("macro").Select(e=>new XElement("macro",new XAttribute("file",(string)e.Attribute("file")??""),new XAttribute("module",(string)e.Attribute("module")??""),new XAttribute("method",(string)e.Attribute("method")??""),new XAttribute("enabled",(string)e.Attribute("enabled")??"true"))));using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(t.ToString(SaveOptions.DisableFormatting)))).Replace("-","");}
 /// <summary>
 /// A missing enabled attribute counts as enabled; only the exact text "false" disables a macro.
 /// </summary>
 static List<XElement> Enabled(XDocument manifest){return manifest.Root.Elements("macro").Where(e=>(string)e.Attribute("enabled")!="false").ToList();}
 /// <summary>
 /// The journal must belong to this exact registry root, and every path in it must pass AssertSafe.
 /// </summary>
 static void ValidateJournal(XDocument j,string root){if((string)j.Root.Attribute("root")!=root)throw new Exception("备份版本不匹配。");
  foreach(var e in j.Root.Elements().Where(e=>e.Name=="change"||e.Name=="newKey"))AssertSafe((string)e.Attribute("path"),root);
  // Two change records for the same path and name (case-insensitive) would leave the value to
  // restore unclear, so they are rejected.
  if(j.Root.Elements("change").GroupBy(e=>((string)e.Attribute("path")+"|"+(string)e.Attribute("name")).ToUpperInvariant()).Any(g=>g.Count()!=1))throw new Exception("备份包含重复变更记录，已停止。");}
 /// <summary>
 /// Finds the created keys that sit directly under the context as Tab&lt;n&gt;; the anchored regex
 /// excludes deeper paths such as Tab7\GB0. Exactly one must exist, and the journal must show its
 /// RefName being set to Caption.
 /// </summary>
 static string OwnedTab(XDocument j,string parent){var tabs=j.Root.Elements("newKey").Select(e=>(string)e.Attribute("path")).Where(p=>p.StartsWith(parent+@"\Tab",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(p.Substring(parent.Length+1),@"^Tab\d+$",RegexOptions.IgnoreCase)).ToArray();
  if(tabs.Length!=1||!j.Root.Elements("change").Any(e=>(string)e.Attribute("path")==tabs[0]&&(string)e.Attribute("name")=="RefName"&&e.Element("after").Value==Caption))throw new Exception("无法唯一确认原部署选项卡，请先检查备份。");return tabs[0];}
 static bool InTab(string path,string tab){return string.Equals(path,tab,StringComparison.OrdinalIgnoreCase)||path.StartsWith(tab+@"\",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Handles a tab that moved to another Tab&lt;n&gt; number after deployment. For each context,
 /// every recorded value under the owned tab is checked at the same relative path under each
 /// sibling tab. The records move only when exactly one sibling matches all of them. The journal is
 /// changed in memory only, so callers must save it.
 /// </summary>
 static bool ReconcileTabs(XDocument journal,string root){var contexts=new[]{"PartContext","AssyContext","DrwContext"};bool changed=false;
  foreach(var context in contexts){string parent=root+@"\User Interface\CommandManager\"+context; string oldTab=OwnedTab(journal,parent);
   var records=journal.Root.Elements("change").Where(e=>InTab((string)e.Attribute("path"),oldTab)).ToArray();
   // Without the Tab Props record and at least one button record, a tab full of matching values
   // would be too weak to identify the moved tab.
   if(!records.Any(e=>(string)e.Attribute("name")=="Tab Props")||!records.Any(e=>Regex.IsMatch((string)e.Attribute("name"),@"^Btn\d+$")))throw new Exception("原选项卡记录不完整，无法安全确认位置。");
   // The record path is shifted to the candidate tab: a record at ...\Tab5\GB0 is tested at
   // ...\Tab9\GB0 when the candidate is Tab9.
   Func<string,bool> matches=tab=>records.All(e=>Matches(tab+((string)e.Attribute("path")).Substring(oldTab.Length),(string)e.Attribute("name"),e.Element("after")));
   if(matches(oldTab))continue;
   var candidates=Children(parent).Where(n=>Regex.IsMatch(n,@"^Tab\d+$",RegexOptions.IgnoreCase)).Select(n=>parent+@"\"+n).Where(matches).ToArray();
   if(candidates.Length!=1)throw new Exception(context+" 原选项卡位置已改变，但完整匹配候选为 "+candidates.Length+" 个。按钮可能被编辑或存在重复，已停止；不会按名称猜测。"); string newTab=candidates[0];
   // originalPath is set only on the first move, so it keeps the path from deployment across
   // repeated moves.
   foreach(var item in journal.Root.Elements().Where(e=>(e.Name=="change"||e.Name=="newKey")&&InTab((string)e.Attribute("path"),oldTab))){string p=(string)item.Attribute("path");if(item.Attribute("originalPath")==null)item.SetAttributeValue("originalPath",p);item.SetAttributeValue("path",newTab+p.Substring(oldTab.Length));}
   // The relocation entry uses the context key as its "context"; Restore uses it to skip putting
   // back Active Tab Index for that context.
   journal.Root.Add(new XElement("relocation",new XAttribute("context",parent),new XAttribute("from",oldTab),new XAttribute("to",newTab),new XAttribute("at",DateTime.UtcNow.ToString("o")))); changed=true;}
  ValidateJournal(journal,root);return changed;}
 /// <summary>
 /// With no rootOverride, running instances of the version are checked first. The run then checks
 /// the manifest, folder and existing settings, and handles any earlier journal as a no-op, an
 /// upgrade or a refusal. It writes and verifies all values, and marks the journal installed.
 /// </summary>
 public static string Deploy(string version,string folder,string rootOverride=null,string backupOverride=null){
  if(rootOverride==null)CheckClosed(new[]{version}); string root=rootOverride??Key(version),backup=backupOverride??Backup(version);var manifest=XDocument.Load(Path.Combine(AppDir,"macros.xml"));var macros=Enabled(manifest);string signature=Signature(manifest);if(macros.Count==0)throw new Exception("没有启用的宏。");folder=Path.GetFullPath(folder);
  // A file entry must be a bare file name with no directory part, and the file must exist in the
  // chosen folder.
  foreach(var m in macros){var file=(string)m.Attribute("file");if(string.IsNullOrWhiteSpace(file)||file!=Path.GetFileName(file)||!File.Exists(Path.Combine(folder,file)))throw new Exception("找不到宏文件："+file+"。请选择包含这些 SWP 的目录。");if(string.IsNullOrWhiteSpace((string)m.Attribute("module"))||string.IsNullOrWhiteSpace((string)m.Attribute("method")))throw new Exception("宏入口未配置："+file);}
  if(macros.GroupBy(m=>((string)m.Attribute("file")).ToUpperInvariant()).Any(g=>g.Count()>1))throw new Exception("宏清单包含重复文件。");
  // Every .swp in the folder must be listed in the manifest, enabled or not (names compared
  // case-insensitively), so no macro is left without an entry point.
  string[] unconfigured=Directory.GetFiles(folder,"*.swp").Where(p=>!manifest.Root.Elements("macro").Any(m=>string.Equals(Path.GetFileName(p),(string)m.Attribute("file"),StringComparison.OrdinalIgnoreCase))).ToArray();if(unconfigured.Length>0)throw new Exception("检测到尚未配置入口的宏："+string.Join("、",unconfigured.Select(Path.GetFileName))+"。请先在 macros.xml 中填写模块与方法名。");
  var macroRoot=root+@"\User Defined Macros";
  // The three context keys must already exist, because the new tabs are created beneath them.
  foreach(string context in new[]{"PartContext","AssyContext","DrwContext"}){using(var probe=Registry.CurrentUser.OpenSubKey(root+@"\User Interface\CommandManager\"+context))if(probe==null)throw new Exception(version+" 缺少 "+context+" 配置。请先在该版本打开零件、装配体和工程图，再关闭后重试。");}
  var existingMacroFolders=Children(macroRoot).Select(p=>macroRoot+@"\"+p).ToList();
  var existingOffsets=existingMacroFolders.Select(p=>Str(p,"Command Offset")).Where(v=>v!=null).Select(int.Parse).ToList();
  // Existing command offsets must be unique and within 0–999, because new offsets are taken as one
  // past the highest.
  if(existingOffsets.Distinct().Count()!=existingOffsets.Count||existingOffsets.Any(o=>o<0||o>=1000))throw new Exception("已有宏的 Command Offset 重复或越界，已停止部署。");
  // The highest leading number among macro folder names, or 0; for example, an existing "03 -
  // Macro Folder" makes the next new folder "04 - Macro Folder".
  int nextIndex=Children(macroRoot).Select(p=>Regex.Match(p,@"^\d+")).Where(m=>m.Success).Select(m=>int.Parse(m.Value)).DefaultIfEmpty(0).Max();
  // A journal with status "restored" is ignored and a fresh one starts. Otherwise it must be
  // "installed" for the same folder; a "pending" or "conflict" journal blocks deployment until it
  // is restored.
  bool upgrade=false;XDocument old=null;if(File.Exists(backup)){old=XDocument.Load(backup);ValidateJournal(old,root);if((string)old.Root.Attribute("status")!="restored"){bool sameFolder=string.Equals((string)old.Root.Attribute("folder"),folder,StringComparison.OrdinalIgnoreCase);if(!sameFolder||(string)old.Root.Attribute("status")!="installed")throw new Exception(version+" 部署目录已改变或上次操作未完成，请先检查还原记录："+backup);bool reconciled=ReconcileTabs(old,root);
   // Every recorded value must still hold its deployed value. Active Tab Index and Macro Count are
   // exempt because the user or later deployments may change them.
   bool exactCurrent=old.Root.Elements("change").Where(e=>(string)e.Attribute("name")!="Active Tab Index"&&(string)e.Attribute("name")!="Macro Count").All(e=>Matches((string)e.Attribute("path"),(string)e.Attribute("name"),e.Element("after")));
   if(!sameFolder||!exactCurrent||(string)old.Root.Attribute("status")!="installed")throw new Exception(version+" 已有部署记录，目录已改变、原按钮被修改或上次操作未完成。请检查后还原；备份位于 "+backup);
   // Each call throws unless the owned tab can still be found uniquely in every context.
   foreach(string context in new[]{"PartContext","AssyContext","DrwContext"}){OwnedTab(old,root+@"\User Interface\CommandManager\"+context);}
   int oldCount;int.TryParse(Str(macroRoot,"Macro Count"),out oldCount);
   // A button value such as "2,33641" yields id 33641 and offset 2. Exactly one macro folder must
   // hold that offset, Macro Count must be above it (at least 3 here), and the folder's source
   // path, module and method must match an enabled manifest entry.
   foreach(var button in old.Root.Elements("change").Where(e=>Regex.IsMatch((string)e.Attribute("name"),@"^Btn\d+$"))){int id;if(!int.TryParse(button.Element("after").Value.Substring(2),out id))throw new Exception("原按钮命令编号无效。");var entry=existingMacroFolders.SingleOrDefault(p=>Str(p,"Command Offset")==Convert.ToString(id-33639));if(entry==null||id-33639>=oldCount||!macros.Any(m=>string.Equals(Path.Combine(folder,(string)m.Attribute("file")),Str(entry,"Source Path"),StringComparison.OrdinalIgnoreCase)&&(string)m.Attribute("module")==Str(entry,"Project")&&(string)m.Attribute("method")==Str(entry,"MacroMethod")))throw new Exception("原部署按钮的宏入口或 Macro Count 已被修改，已停止。");}
   // Every macro folder this program created must still match an enabled entry, so an upgrade
   // cannot drop or redirect a macro that is already deployed.
   foreach(var source in old.Root.Elements("change").Where(e=>(string)e.Attribute("name")=="Source Path")){string p=(string)source.Attribute("path");if(!macros.Any(m=>string.Equals(Path.Combine(folder,(string)m.Attribute("file")),Str(p,"Source Path"),StringComparison.OrdinalIgnoreCase)&&(string)m.Attribute("module")==Str(p,"Project")&&(string)m.Attribute("method")==Str(p,"MacroMethod")))throw new Exception("新清单改变了原部署宏入口，已停止升级。");}
   // The same signature means nothing to add. A tab move found above is saved and the run returns.
   // A different signature continues as an upgrade that reuses the old journal, so the first
   // "before" values are kept.
   if((string)old.Root.Attribute("signature")==signature){if(reconciled)SaveJournal(old,backup);return version+"：已经部署 "+macros.Count+" 个按钮，无重复添加。";}upgrade=true;}}
  var j=upgrade?old:new XDocument(new XElement("deployment",new XAttribute("version",version),new XAttribute("root",root),new XAttribute("folder",folder),new XAttribute("created",DateTime.Now.ToString("o"))));
  // The status is "pending" on disk before any registry write, so an interrupted run cannot later
  // pass as installed.
  j.Root.SetAttributeValue("status","pending");SaveJournal(j,backup);
  // Collects the command id for every enabled macro, new or reused. If anything below throws,
  // Restore rolls back this run; if that also fails, both messages are joined.
  try{var added=new List<int>();
   MarkNewKey(j,backup,macroRoot);
   foreach(var m in macros){
    string path=Path.Combine(folder,(string)m.Attribute("file")),module=(string)m.Attribute("module"),method=(string)m.Attribute("method");
    // A macro folder with the same source path, module and method is reused, so deploying again
    // does not duplicate it.
    string existing=existingMacroFolders.FirstOrDefault(p=>string.Equals(Str(p,"Source Path"),path,StringComparison.OrdinalIgnoreCase)&&Str(p,"Project")==module&&Str(p,"MacroMethod")==method);
    // New offsets follow the highest known offset, 0 when there are none: offsets {0,1,4} give 5.
    int offset; if(existing!=null)offset=int.Parse(Str(existing,"Command Offset")); else { offset=existingOffsets.DefaultIfEmpty(-1).Max()+1; if(offset>=1000)throw new Exception("宏按钮数量超出本部署器支持范围。");
     // The folder is recorded as new before its first value creates it.
     string fd=macroRoot+@"\"+(++nextIndex).ToString("00")+" - Macro Folder"; MarkNewKey(j,backup,fd); Set(j,backup,fd,"Command Offset",offset,RegistryValueKind.DWord);Set(j,backup,fd,"Project",module,RegistryValueKind.String);Set(j,backup,fd,"MacroMethod",method,RegistryValueKind.String);Set(j,backup,fd,"Source Path",path,RegistryValueKind.String);Set(j,backup,fd,"Prompt Msg",path,RegistryValueKind.String);Set(j,backup,fd,"ToolTip",Path.GetFileNameWithoutExtension(path),RegistryValueKind.String);Set(j,backup,fd,"Bitmap Path","",RegistryValueKind.String);Set(j,backup,fd,"Accelerator","",RegistryValueKind.String);
     foreach(string type in new[]{"Part","Assembly","Drawing","Sketch"})Set(j,backup,fd,"Mouse Gesture "+type,0,RegistryValueKind.DWord);
     // Adding the new folder and offset here lets the next macro take the following offset.
     existingMacroFolders.Add(fd);existingOffsets.Add(offset);
    }
    added.Add(33639+offset);
   }
   int oldMacroCount;
   // Macro Count is raised to cover the highest offset and is never lowered: a count of 3 with
   // highest offset 5 becomes 6.
   int.TryParse(Str(macroRoot,"Macro Count"),out oldMacroCount);Set(j,backup,macroRoot,"Macro Count",Math.Max(oldMacroCount,existingOffsets.Max()+1),RegistryValueKind.DWord);
   foreach(string context in new[]{"PartContext","AssyContext","DrwContext"}){
    string parent=root+@"\User Interface\CommandManager\"+context;
    // The new tab takes one past the highest Tab<n> number: Tab0..Tab4 give Tab5, and no tabs give
    // Tab0.
    var tabs=Children(parent).Where(n=>Regex.IsMatch(n,@"^Tab\d+$",RegexOptions.IgnoreCase)).ToArray();int tab=tabs.Select(n=>int.Parse(n.Substring(3))).DefaultIfEmpty(-1).Max()+1;
    // An upgrade adds buttons to the tab found in the journal; a first deployment creates the tab
    // and its GB0 group and records both as new.
    string tabPath=upgrade?OwnedTab(j,parent):parent+@"\Tab"+tab;if(!upgrade){MarkNewKey(j,backup,tabPath);MarkNewKey(j,backup,tabPath+@"\GB0");Set(j,backup,tabPath,"RefName",Caption,RegistryValueKind.String);Set(j,backup,tabPath,"Tab Props","机械齿轮宏,0,1,-1",RegistryValueKind.String);}
    var existing=new HashSet<string>();int next=0;
    // Button values from every group count as present, but the next button number comes only from
    // GB0's Btn names.
    foreach(var button in Children(tabPath)){using(var k=Registry.CurrentUser.OpenSubKey(tabPath+@"\"+button)){foreach(string n in k.GetValueNames()) if(Regex.IsMatch(n,@"^Btn\d+$")){existing.Add(Convert.ToString(k.GetValue(n)));if(string.Equals(button,"GB0",StringComparison.OrdinalIgnoreCase))next=Math.Max(next,int.Parse(n.Substring(3))+1);}}}
    // HashSet.Add returns false for a command already on the tab, so each command is added once;
    // with Btn0 and Btn1 in GB0, the next is Btn2.
    foreach(int id in added)if(existing.Add("2,"+id))Set(j,backup,tabPath+@"\GB0","Btn"+(next++),"2,"+id,RegistryValueKind.String);
    if(!upgrade)Set(j,backup,parent,"Active Tab Index",tab.ToString(),RegistryValueKind.String);
   }
   // Reads back every recorded value except Active Tab Index; a mismatch throws and so triggers
   // the rollback.
   foreach(var ch in j.Root.Elements("change").Where(e=>(string)e.Attribute("name")!="Active Tab Index"))if(!Matches((string)ch.Attribute("path"),(string)ch.Attribute("name"),ch.Element("after")))throw new Exception("写入后的配置校验失败。");
   // "previous" values only let a rollback recognise what an unfinished upgrade overwrote; once
   // everything is verified they are dropped.
   j.Root.Elements("change").Elements("previous").Remove();
   j.Root.SetAttributeValue("signature",signature);j.Root.SetAttributeValue("manifestVersion",(string)manifest.Root.Attribute("version")??"1");j.Root.SetAttributeValue("status","installed");SaveJournal(j,backup);
   return version+"："+(upgrade?"已升级为 ":"已部署 ")+added.Count+" 个原生宏按钮（零件、装配体、工程图）。";
  }catch(Exception ex){try{Restore(version,rootOverride,backupOverride);}catch(Exception rollback){throw new Exception(ex.Message+"\r\n"+rollback.Message,ex);}throw;}
 }
 /// <summary>
 /// No journal, or one already restored, returns a message without touching the registry. Tab moves
 /// are followed only when the journal says installed.
 /// </summary>
 public static string Restore(string version,string rootOverride=null,string backupOverride=null){ if(rootOverride==null)CheckClosed(new[]{version});string backup=backupOverride??Backup(version),root=rootOverride??Key(version);if(!File.Exists(backup))return version+"：没有本程序的部署记录。";var j=XDocument.Load(backup);ValidateJournal(j,root);if((string)j.Root.Attribute("status")=="restored")return version+"：已经还原。";if((string)j.Root.Attribute("status")=="installed"&&ReconcileTabs(j,root))SaveJournal(j,backup);
  // A created tab is marked as holding user buttons if any button in any of its groups was not
  // written by this program into an empty slot, or no longer holds its written value. Such tabs
  // keep their RefName and Tab Props so the tab stays.
  var tabsWithUserButtons=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(string tab in j.Root.Elements("newKey").Select(e=>(string)e.Attribute("path")).Where(p=>Regex.IsMatch(p,@"\\Tab\d+$",RegexOptions.IgnoreCase))){foreach(string group in Children(tab)){using(var k=Registry.CurrentUser.OpenSubKey(tab+"\\"+group))foreach(string n in k.GetValueNames().Where(n=>Regex.IsMatch(n,@"^Btn\d+$"))){var c=j.Root.Elements("change").SingleOrDefault(x=>string.Equals((string)x.Attribute("path"),tab+"\\"+group,StringComparison.OrdinalIgnoreCase)&&(string)x.Attribute("name")==n);if(c==null||c.Element("before").Attribute("exists").Value=="true"||!Matches(tab+"\\"+group,n,c.Element("after")))tabsWithUserButtons.Add(tab);}}}
  // Changes are undone in the reverse order of writing. Active Tab Index is left alone in a
  // context whose tab moved.
  int conflicts=0;foreach(var change in j.Root.Elements("change").Reverse()){string path=(string)change.Attribute("path"),name=(string)change.Attribute("name");AssertSafe(path,root);if(name=="Active Tab Index"&&j.Root.Elements("relocation").Any(r=>(string)r.Attribute("context")==path))continue;if(tabsWithUserButtons.Contains(path)&&(name=="RefName"||name=="Tab Props"))continue;var before=change.Element("before");
   // Macro Count is put back no lower than the remaining macro folders need. A folder this program
   // wrote counts with its original offset, or not at all if it was new. For example, a saved
   // count of 3 with a user-added offset 6 gives 7.
   if(name=="Macro Count"){int count=0;foreach(var child in Children(root+@"\User Defined Macros")){var own=root+@"\User Defined Macros\"+child;var ch=j.Root.Elements("change").SingleOrDefault(x=>string.Equals((string)x.Attribute("path"),own,StringComparison.OrdinalIgnoreCase)&&(string)x.Attribute("name")=="Command Offset");string raw=Str(own,"Command Offset");if(ch!=null&&(Matches(own,"Command Offset",ch.Element("after"))||ch.Element("previous")!=null&&Matches(own,"Command Offset",ch.Element("previous"))))raw=(bool)ch.Element("before").Attribute("exists")?ch.Element("before").Value:null;int parsed;if(int.TryParse(raw,out parsed))count=Math.Max(count,parsed+1);}int saved;int.TryParse(before.Value,out saved);if(count>saved)before=Val("before",count,RegistryValueKind.DWord);}
   if(Matches(path,name,before)){continue;}
   // A value that matches neither "after" nor "previous" was changed by someone else. It is kept
   // and counted as a conflict, except Active Tab Index, which is skipped quietly.
   if(!Matches(path,name,change.Element("after"))&&(change.Element("previous")==null||!Matches(path,name,change.Element("previous")))) {if(name!="Active Tab Index")conflicts++;continue;} WriteRaw(path,name,before);}
  // Created keys are removed in reverse order, which deletes each child before its parent. A key
  // that still holds values or subkeys is kept.
  foreach(var nk in j.Root.Elements("newKey").Reverse()){string path=(string)nk.Attribute("path");AssertSafe(path,root);using(var k=Registry.CurrentUser.OpenSubKey(path)){if(k==null||k.SubKeyCount>0||k.ValueCount>0)continue;}Registry.CurrentUser.DeleteSubKey(path,false);}
  // Status "conflict" lets a later Restore run again, and stops Deploy until then.
  j.Root.SetAttributeValue("status",conflicts==0?"restored":"conflict");SaveJournal(j,backup);
  if(conflicts>0)throw new Exception(version+"：已还原未冲突项；"+conflicts+" 项在部署后发生变化，已保留。备份："+backup);return version+"：本次部署已还原，原有宏与选项卡保留。";}
 /// <summary>
 /// "--self-test" runs SelfTest.Run. "--deploy &lt;version&gt; &lt;folder&gt; [result file]" and
 /// "--restore &lt;version&gt; &lt;any&gt; [result file]" run without the window. Any other call
 /// opens the window.
 /// </summary>
 [STAThread]public static int Main(string[] args){Application.EnableVisualStyles();try{
  if(args.Length>0&&args[0]=="--self-test"){SelfTest.Run();return 0;}
  if(args.Length>=3&&(args[0]=="--deploy"||args[0]=="--restore")){string version=Versions().FirstOrDefault(v=>string.Equals(v,args[1],StringComparison.OrdinalIgnoreCase));if(version==null)throw new Exception("未找到版本："+args[1]);CheckClosed(new[]{version});string result=args[0]=="--deploy"?Deploy(version,args[2]):Restore(version);File.WriteAllText(args.Length>3?args[3]:Path.Combine(AppDir,"last-result.txt"),result,Encoding.UTF8);return 0;}
  // With arguments, errors go to last-error.txt and the exit code is 1; without arguments they are
  // shown in a message box.
  ShowUI();return 0;}catch(Exception ex){if(args.Length>0){File.WriteAllText(Path.Combine(AppDir,"last-error.txt"),ex.ToString(),Encoding.UTF8);return 1;}MessageBox.Show(ex.Message,Caption,MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
 static void ShowUI(){var m=XDocument.Load(Path.Combine(AppDir,"macros.xml"));var enabledMacros=Enabled(m);if(enabledMacros.Count==0)throw new Exception("没有启用的宏。");
  var f=new Form{Text="机械宏 · 原生按钮一键部署 / 升级",Width=760,Height=575,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
  // The folder defaults to the program directory, or its parent when only the parent holds the
  // first enabled macro file.
  var title=new Label{Text="通过原生“新建宏按钮”配置部署，无需加载项",Left=22,Top=18,Width=600,Height=25};var folder=new TextBox{Left=22,Top=59,Width=500,Text=AppDir.TrimEnd('\\')};var first=(string)enabledMacros[0].Attribute("file");if(!File.Exists(Path.Combine(folder.Text,first))){var parent=Directory.GetParent(folder.Text);if(parent!=null&&File.Exists(Path.Combine(parent.FullName,first)))folder.Text=parent.FullName;}var b=new Button{Text="选择目录",Left=530,Top=57,Width=85};b.Click+=(s,e)=>{using(var d=new FolderBrowserDialog{SelectedPath=folder.Text,Description="选择存放机械 SWP 宏的目录"})if(d.ShowDialog(f)==DialogResult.OK)folder.Text=d.SelectedPath;};
  var list=new CheckedListBox{Left=22,Top=102,Width=220,Height=120,CheckOnClick=true};foreach(var v in Versions())list.Items.Add(v,true);
  var disabled=m.Root.Elements("macro").Where(e=>(string)e.Attribute("enabled")=="false").Select(e=>(string)e.Attribute("file")).ToArray();var info=new TextBox{Left=260,Top=104,Width=465,Height=190,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text="“机械齿轮宏”命令页，共 "+enabledMacros.Count+" 个按钮：\r\n"+string.Join("、",enabledMacros.Select(x=>Path.GetFileNameWithoutExtension((string)x.Attribute("file"))))+"\r\n\r\n已有部署将在原选项卡追加按钮，保留原始还原记录。"+(disabled.Length>0?"\r\n默认跳过："+string.Join("、",disabled):"")+"\r\n请先保存并关闭选中的 SolidWorks 版本。"};
  var log=new TextBox{Left=22,Top=350,Width=703,Height=150,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text="部署后启动 SolidWorks，打开零件即可看到命令页。\r\n清单版本："+((string)m.Root.Attribute("version")??"1")+"；指纹："+Signature(m).Substring(0,16)+"\r\n自动备份目录："+Store+"\r\n采用本机 2020/2024 原生配置结构，其他版本需验证。"};
  var deploy=new Button{Text="一键部署 / 升级",Left=22,Top=307,Width=160,Height=32};var restore=new Button{Text="还原本次部署",Left=195,Top=307,Width=160,Height=32};
  // Both buttons share this handler, and the sender decides deploy or restore. Versions are
  // processed in order, and the first error stops the rest.
  EventHandler act=(s,e)=>{try{var selected=list.CheckedItems.Cast<string>().ToArray();if(selected.Length==0)throw new Exception("请选择至少一个 SolidWorks 版本。");CheckClosed(selected);log.Clear();foreach(var version in selected){log.AppendText((s==deploy?Deploy(version,folder.Text):Restore(version))+"\r\n");}log.AppendText(s==deploy?"完成。现在启动 SolidWorks 并打开零件，查看“机械齿轮宏”命令页。":"还原完成。");}catch(Exception x){log.AppendText("\r\n"+x.Message);MessageBox.Show(f,x.Message,Caption,MessageBoxButtons.OK,MessageBoxIcon.Information);}};
  deploy.Click+=act;restore.Click+=act;
  f.Controls.AddRange(new Control[]{title,folder,b,list,info,deploy,restore,log});Application.Run(f);}
}
