/*
 * Integration tests that run the built Setup.exe under mono in a scratch home, then check the
 * files, the mono registry store and the running processes it leaves behind. Start builds each
 * process with a cleaned environment, stub folders and the home as working directory. Run adds a
 * timeout and collects output. Value, Within and AssertLauncherRunsIn read the results. Each test
 * instance creates its own home and deletes it in Dispose.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Threading; using System.Xml.Linq; using Xunit;
// Each test runs the built Setup.exe under mono with a temporary HOME as its home and working directory.
public class SetupTests:IDisposable
{
 /// <summary>
 /// Root is four levels above the output folder, and Sub is the rest of the output path below
 /// tests. With Out = Root/tests/bin/Debug/net472/, Sub is /bin/Debug/net472/. The same tail then
 /// locates src and stubs/WScript builds.
 /// </summary>
 static readonly string Out=AppDomain.CurrentDomain.BaseDirectory, Root=Path.GetFullPath(Path.Combine(Out,"../../../..")), Sub=Out.Substring(Path.Combine(Root,"tests").Length);
 static readonly string SetupExe=Path.Combine(Root+"/src"+Sub,"Setup.exe"), Stubs=Path.Combine(Root,"stubs");
 readonly string home=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"setup-test-"+Guid.NewGuid().ToString("N"))).FullName;
 Process Start(bool redirect,string file,params string[] args)
 {
  // Output is redirected only where it is read: a launcher that Setup starts would hold the pipes open.
  var info=new ProcessStartInfo(file,string.Join(" ",args.Select(a=>'"'+a+'"'))){UseShellExecute=false,RedirectStandardOutput=redirect,RedirectStandardError=redirect,WorkingDirectory=home};
  // XDG_ variables are removed so that only HOME decides folder locations, since the tests expect
  // Desktop and .local/share under the temporary home.
  foreach(var name in info.EnvironmentVariables.Keys.Cast<string>().Where(n=>n.StartsWith("XDG_")).ToList())info.EnvironmentVariables.Remove(name);
  // The stubs folder goes first on PATH so its commands win over system ones. MONO_PATH points at
  // the stub WScript build with the same configuration.
  info.EnvironmentVariables["HOME"]=home; info.EnvironmentVariables["MONO_PATH"]=Root+"/stubs/WScript"+Sub; info.EnvironmentVariables["PATH"]=Stubs+":"+info.EnvironmentVariables["PATH"];
  return Process.Start(info);
 }
 (int code,string output,string error) Run(bool redirect,string file,params string[] args)
 {
  using(var p=Start(redirect,file,args))
  {
   // Both streams are read asynchronously before waiting, so a full pipe cannot block the child
   // while the test waits on it.
   var output=redirect?p.StandardOutput.ReadToEndAsync():null; var error=redirect?p.StandardError.ReadToEndAsync():null;
   // After 60 seconds the process is killed and the command line is reported.
   if(!p.WaitForExit(60000)){p.Kill();throw new TimeoutException(file+" "+string.Join(" ",args));}
   return (p.ExitCode,output?.Result,error?.Result);
  }
 }
 /// <summary>
 /// An IOException is ignored, so cleanup problems never fail a test.
 /// </summary>
 public void Dispose(){try{Directory.Delete(home,true);}catch(IOException){}}
 int Setup(params string[] args){return Run(false,"mono",new[]{SetupExe}.Concat(args).ToArray()).code;}
 string Lnk(string folder){return Path.Combine(folder,"RALLANO Launcher.lnk");}
 /// <summary>
 /// This is where mono's file-backed registry keeps the values of the uninstall key.
 /// </summary>
 string RegistryFile{get{return Path.Combine(home,".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/rallanolauncher/values.xml");}}
 /// <summary>
 /// Single throws if the named value is missing or appears twice.
 /// </summary>
 string Value(string name){return XDocument.Load(RegistryFile).Root.Elements("value").Single(v=>(string)v.Attribute("name")==name).Value;}
 /// <summary>
 /// Polls every 100 ms and returns false only after a failed check past the deadline.
 /// </summary>
 static bool Within(int seconds,Func<bool> done){var end=DateTime.Now.AddSeconds(seconds); while(!done()){if(DateTime.Now>end)return false; Thread.Sleep(100);} return true;}
 // The launcher runs as mono-sgen with its exe path as argument; /proc tells its working directory.
 void AssertLauncherRunsIn(string dir)
 {
  int pid=0; string exe=Path.Combine(dir,"RALLANO Launcher.exe");
  // Scans numeric /proc entries for a cmdline holding the exe path as one exact argument. An
  // IOException from a process that has just exited counts as no match, and pid stays 0 until a
  // match is found.
  Assert.True(Within(10,()=>(pid=Directory.GetDirectories("/proc").Select(d=>Path.GetFileName(d)).Where(d=>d.All(char.IsDigit)).Select(int.Parse)
   .FirstOrDefault(id=>{try{return File.ReadAllText("/proc/"+id+"/cmdline").Split('\0').Contains(exe);}catch(IOException){return false;}}))!=0),"launcher not started");
  // The kill sits in finally so that a failed assertion never leaves the launcher running.
  try{ Assert.Equal(dir,Run(true,"readlink","/proc/"+pid+"/cwd").output.Trim()); }
  finally{ Process.GetProcessById(pid).Kill(); }
 }

 [Fact] public void SilentInstallRebuildsSplitPathAndWritesUninstallEntry()
 {
  string dir=Path.Combine(home,"My Games");
  // The folder is passed as two arguments, "/D=…/My" and "Games", and must be rebuilt as "My
  // Games".
  Assert.Equal(0,Setup("/S","/noshortcuts","/norun","/D="+home+"/My","Games"));
  Assert.True(File.Exists(Path.Combine(dir,"RALLANO Launcher.exe"))); Assert.True(File.Exists(Path.Combine(dir,"uninstall.exe")));
  Assert.Equal("0.2.14",Value("DisplayVersion")); Assert.Equal(dir,Value("InstallLocation"));
  Assert.Equal('"'+dir+"/uninstall.exe\" /uninstall /S",Value("QuietUninstallString"));
  Assert.False(File.Exists(Lnk(home))); Assert.False(File.Exists(Lnk(home+"/Desktop")));
 }
 [Fact] public void UpdateInPlaceReplacesTheOldTreeButNotAForeignFolder()
 {
  string dir=Path.Combine(home,"x");
  Assert.Equal(0,Setup("/S","/noshortcuts","/norun","/D="+dir)); File.WriteAllText(Path.Combine(dir,"stale.txt"),"");
  // A second install over the same folder must remove the stale file and leave no .new or .old
  // folder.
  Assert.Equal(0,Setup("/S","/noshortcuts","/norun","/D="+dir));
  Assert.True(File.Exists(Path.Combine(dir,"RALLANO Launcher.exe"))); Assert.False(File.Exists(Path.Combine(dir,"stale.txt")));
  Assert.False(Directory.Exists(dir+".new")); Assert.False(Directory.Exists(dir+".old"));
  // A folder that holds other files but no launcher is refused and kept as it is.
  string other=Directory.CreateDirectory(Path.Combine(home,"docs")).FullName; File.WriteAllText(Path.Combine(other,"thesis.txt"),"");
  // Exit code 1 marks the refusal, and the check below proves the folder's only entry survived.
  Assert.Equal(1,Setup("/S","/noshortcuts","/norun","/D="+other));
  Assert.Equal(new[]{Path.Combine(other,"thesis.txt")},Directory.GetFileSystemEntries(other)); Assert.False(Directory.Exists(other+".new"));
 }
 [Fact] public void SilentInstallWithoutNorunStartsLauncherInInstallFolder()
 {
  Assert.Equal(0,Setup("/S","/noshortcuts","/D="+home+"/x")); AssertLauncherRunsIn(home+"/x");
 }
 [Fact] public void SilentInstallWritesBothShortcutsToTheLauncher()
 {
  Assert.Equal(0,Setup("/S","/norun","/D="+home+"/x"));
  foreach(var lnk in new[]{Lnk(home),Lnk(home+"/Desktop")}) Assert.Equal(home+"/x/RALLANO Launcher.exe",File.ReadAllLines(lnk)[0]);
 }
 [Fact] public void WizardWithDefaultOptionsInstallsAndStartsLauncher()
 {
  string dir=Path.Combine(home,".local/share/Programs/RALLANO Launcher");
  using(var setup=Start(false,"mono",SetupExe))
  try
  {
   // --sync waits until the window exists, and the first listed id is used.
   string window=Run(true,"xdotool","search","--sync","--name","^RALLANO Launcher Setup$").output.Split('\n')[0];
   // Return presses the default button: Weiter, Installieren, then Fertigstellen once the install is done.
   Assert.True(Within(60,()=>{ Run(false,"xdotool","key","--window",window,"Return"); return setup.WaitForExit(1000);}),"wizard did not finish");
   Assert.Equal(0,setup.ExitCode);
  }
  finally{ if(!setup.HasExited)setup.Kill(); }
  Assert.True(File.Exists(Path.Combine(dir,"uninstall.exe"))); Assert.Equal(dir,Value("InstallLocation"));
  Assert.True(File.Exists(Lnk(home))); Assert.True(File.Exists(Lnk(home+"/Desktop")));
  AssertLauncherRunsIn(dir);
 }
 [Fact] public void SilentUninstallRemovesEntryShortcutsAndFolder()
 {
  string dir=Path.Combine(home,"x");
  Assert.Equal(0,Setup("/S","/norun","/D="+dir));
  Assert.Equal(0,Run(false,"mono",dir+"/uninstall.exe","/uninstall","/S").code);
  Assert.False(File.Exists(RegistryFile)); Assert.False(File.Exists(Lnk(home))); Assert.False(File.Exists(Lnk(home+"/Desktop")));
  // The folder is polled for up to 15 seconds rather than checked at once, since it may still
  // exist when the uninstaller returns.
  Assert.True(Within(15,()=>!Directory.Exists(dir)),"install folder not removed");
 }
 [Fact] public void UninstallRefusesFolderWithoutLauncher()
 {
  // Setup.exe copied as uninstall.exe into a folder without a launcher.
  string dir=Directory.CreateDirectory(Path.Combine(home,"other")).FullName; File.Copy(SetupExe,Path.Combine(dir,"uninstall.exe"));
  var result=Run(true,"mono",dir+"/uninstall.exe","/uninstall","/S");
  Assert.Equal(1,result.code); Assert.Contains("RALLANO Launcher wurde in diesem Ordner nicht gefunden.",result.error);
  Assert.True(File.Exists(Path.Combine(dir,"uninstall.exe")));
 }
}
