// Stand-in for the CAD host (SolidWorks), which cannot run here. It does not model the host: for each
// version named it only leaves in the current user's registry what the host leaves there once a part,
// an assembly and a drawing were opened and closed: the version key and the three CommandManager
// contexts, each with its stock tab Tab0 and that tab's RefName.
using System;using Microsoft.Win32;
public static class HostStandIn {
 public static int Main(string[] args){if(args.Length==0){Console.Error.WriteLine("usage: mono HostStandIn.exe \"SOLIDWORKS 2024\" [\"SOLIDWORKS 2020\" ...]");return 1;}
  string[] contexts={"PartContext","AssyContext","DrwContext"},tabs={"Features","Assembly","Drawing"};
  foreach(string version in args)for(int i=0;i<contexts.Length;i++){string path=@"Software\SolidWorks\"+version+@"\User Interface\CommandManager\"+contexts[i]+@"\Tab0";using(var k=Registry.CurrentUser.CreateSubKey(path))k.SetValue("RefName",tabs[i]);Console.WriteLine(@"HKCU\"+path);}
  return 0;}
}
