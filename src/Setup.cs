/*
 * Installs, upgrades and uninstalls a per-user launcher from a zip payload embedded in this
 * executable. Main reads the switches and runs either the silent install, the uninstall or the
 * wizard form. Both the silent path and the wizard's background thread call Install. Install
 * unpacks into a sibling ".new" folder and then swaps it in for the target folder. It copies the
 * running setup there as uninstall.exe and writes an uninstall entry under HKCU that runs it with
 * /uninstall. The installer's progress reports reach the form only through BeginInvoke, and the
 * wizard's busy flag blocks closing and going back while a worker thread installs.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Threading; using System.Windows.Forms; using Microsoft.Win32;
internal static class Setup
{
 const string Product="RALLANO Launcher", ExeName="RALLANO Launcher.exe", UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RallanoLauncher";
 /// <summary>
 /// The default target is a per-user folder under LocalApplicationData\Programs, so installing
 /// needs no administrator rights.
 /// </summary>
 static string DefaultDir(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs",Product);}
 [STAThread] static int Main(string[] args)
 {
  var silent=args.Contains("/S"); var uninstall=args.Contains("/uninstall"); string dir=DefaultDir();
  // /D= must be the last switch, because everything after it is joined with spaces. For example,
  // args "/S" "/D=C:\My" "Games" give "/D=C:\My Games", and Substring(3) leaves "C:\My Games".
  int di=Array.FindIndex(args,a=>a.StartsWith("/D=")); if(di>=0) dir=Path.GetFullPath(string.Join(" ",args.Skip(di)).Substring(3).Trim('"'));
  try
  {
   if(uninstall)return Uninstall(silent);
   // A silent install creates shortcuts unless /noshortcuts is given and starts the launcher
   // unless /norun is given. It passes no progress callback.
   if(silent){Install(dir,!args.Contains("/noshortcuts"),null); if(!args.Contains("/norun"))Launch(dir); return 0;}
   Application.EnableVisualStyles(); Application.Run(new WizardForm(dir)); return 0;
  }
  catch(Exception e){ if(!silent)MessageBox.Show(e.Message,"RALLANO Launcher Setup",MessageBoxButtons.OK,MessageBoxIcon.Error); else Console.Error.WriteLine(e.Message); return 1;}
 }
 public static void Install(string dir,bool shortcuts,Action<int,string> progress)
 {
  Report(progress,0,"Prüfe laufenden Launcher …");
  // Only a running launcher whose module path lies under dir blocks the install. A Win32Exception
  // from reading MainModule skips that process, while the plain Exception thrown here still
  // propagates.
  foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
   try{ if(p.MainModule.FileName.StartsWith(dir,StringComparison.OrdinalIgnoreCase))throw new Exception("Bitte schließe zuerst den RALLANO Launcher.");}
   catch(Win32Exception){}
  // The moves below delete everything in dir, and a silent install skips the wizard's check.
  RefuseForeignFolder(dir);
  string parent=Path.GetDirectoryName(dir); Directory.CreateDirectory(parent);
  // For dir "X:\Apps\Tool", the new files are staged in "X:\Apps\Tool.new" and the previous
  // install is parked in "X:\Apps\Tool.old".
  string staging=dir+".new", old=dir+".old";
  // Leftovers from an earlier interrupted run are removed first, so the later Directory.Move calls
  // do not fail on an existing target.
  if(Directory.Exists(staging))Directory.Delete(staging,true); if(Directory.Exists(old))Directory.Delete(old,true);
  using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
  using(var zip=new ZipArchive(stream,ZipArchiveMode.Read))
  {
   int total=zip.Entries.Count,done=0; string root=Path.GetFullPath(staging)+Path.DirectorySeparatorChar;
   foreach(var entry in zip.Entries)
   {
    // Each resolved target must stay under root. An entry such as "../x.dll" would resolve outside
    // staging, so the whole install is rejected before anything is swapped.
    string target=Path.GetFullPath(Path.Combine(staging,entry.FullName));
    if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("Ungültiges Installationspaket.");
    if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(target);
    else{Directory.CreateDirectory(Path.GetDirectoryName(target));entry.ExtractToFile(target,true); if((++done%25)==0)Report(progress,5+done*85/total,"Entpacke "+entry.Name);}
   }
  }
  // The running setup becomes uninstall.exe, so the uninstall entry later starts this same Main
  // with /uninstall from inside the install folder.
  File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(staging,"uninstall.exe"),true);
  Report(progress,92,"Installiere …");
  // The old folder is renamed rather than deleted, so it can be restored if moving staging into
  // place throws.
  if(Directory.Exists(dir))Directory.Move(dir,old);
  try{Directory.Move(staging,dir);}
  catch{if(Directory.Exists(old))Directory.Move(old,dir);throw;}
  // The previous install is deleted only after the new folder is in place.
  if(Directory.Exists(old))Directory.Delete(old,true);
  Report(progress,96,"Verknüpfungen …");
  string exe=Path.Combine(dir,ExeName);
  if(shortcuts)
  {
   var programs=Environment.GetFolderPath(Environment.SpecialFolder.Programs);
   Shortcut(Path.Combine(programs,"RALLANO Launcher.lnk"),exe,dir);
   Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"RALLANO Launcher.lnk"),exe,dir);
  }
  using(var key=Registry.CurrentUser.CreateSubKey(UninstallKey))
  {
   key.SetValue("DisplayName",Product); key.SetValue("DisplayVersion",BuildInfo.Version); key.SetValue("Publisher","Rallano Studios");
   key.SetValue("InstallLocation",dir); key.SetValue("DisplayIcon",exe);
   key.SetValue("UninstallString",'"'+Path.Combine(dir,"uninstall.exe")+'"'+" /uninstall");
   key.SetValue("QuietUninstallString",'"'+Path.Combine(dir,"uninstall.exe")+'"'+" /uninstall /S");
   key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
   // EstimatedSize is stored in kilobytes. For example, 5,242,880 bytes of installed files give
   // 5120.
   key.SetValue("EstimatedSize",(int)(DirSize(dir)/1024),RegistryValueKind.DWord);
  }
  Report(progress,100,"Fertig");
 }
 static int Uninstall(bool silent)
 {
  // BaseDirectory ends in a separator. Trimming it lets the StartsWith check and the rmdir
  // argument use the bare folder path.
  string dir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
  // The uninstaller refuses to run unless the launcher exe sits beside it, so it never removes an
  // unrelated folder.
  if(!File.Exists(Path.Combine(dir,ExeName)))throw new Exception("RALLANO Launcher wurde in diesem Ordner nicht gefunden.");
  if(!silent && MessageBox.Show("RALLANO Launcher deinstallieren?\n\nInstallierte Spiele (Dokumente\\RALLANO Games) und Einstellungen bleiben erhalten.",Product,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return 0;
  // Running launchers from this folder are first asked to close. They are killed if they have not
  // exited within 5 seconds.
  foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
   try{ if(p.MainModule.FileName.StartsWith(dir,StringComparison.OrdinalIgnoreCase)){p.CloseMainWindow(); if(!p.WaitForExit(5000))p.Kill();}}
   catch(Win32Exception){}
  foreach(var file in new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"RALLANO Launcher.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"RALLANO Launcher.lnk")})
   if(File.Exists(file))File.Delete(file);
  Registry.CurrentUser.DeleteSubKeyTree(UninstallKey,false);
  // The folder still holds the running uninstall.exe, so cmd waits 2 seconds for this process to
  // exit before it runs rmdir. The path travels in an environment variable, so it never has to be
  // quoted inside the command string.
  var cleanup=new ProcessStartInfo("cmd.exe","/d /c timeout /t 2 /nobreak >nul & rmdir /s /q \"%SETUP_REMOVE_DIR%\"")
  {CreateNoWindow=true,UseShellExecute=false,WorkingDirectory=Path.GetTempPath()};
  cleanup.EnvironmentVariables["SETUP_REMOVE_DIR"]=dir; Process.Start(cleanup);
  if(!silent)MessageBox.Show("RALLANO Launcher wurde entfernt.",Product);
  return 0;
 }
 public static void Launch(string dir)
 {
  Process.Start(new ProcessStartInfo(Path.Combine(dir,ExeName)) { WorkingDirectory = dir });
 }
 static void Shortcut(string lnk,string target,string workdir)
 {
  // Mono has no COM: there the stand-in from stubs/ is loaded by name instead.
  Type type; try{type=Type.GetTypeFromProgID("WScript.Shell");}catch(NotImplementedException){type=Type.GetType("WScript.Shell, WScript",true);}
  // The shortcut object is driven entirely through late-bound InvokeMember calls, so no COM
  // interop assembly is referenced. Save writes the .lnk file.
  var shell=Activator.CreateInstance(type);
  var item=type.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{lnk});
  var t=item.GetType();
  t.InvokeMember("TargetPath",BindingFlags.SetProperty,null,item,new object[]{target});
  t.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,item,new object[]{workdir});
  // ",0" selects the first icon inside the target exe.
  t.InvokeMember("IconLocation",BindingFlags.SetProperty,null,item,new object[]{target+",0"});
  t.InvokeMember("Description",BindingFlags.SetProperty,null,item,new object[]{"Spiele von RALLANO STUDIOS"});
  t.InvokeMember("Save",BindingFlags.InvokeMethod,null,item,null);
 }
 /// <summary>
 /// A folder may be used if it is missing, empty, or already contains the launcher exe, as with an
 /// update over a previous install.
 /// </summary>
 internal static void RefuseForeignFolder(string dir){if(Directory.Exists(dir)&&Directory.GetFileSystemEntries(dir).Length>0&&!File.Exists(Path.Combine(dir,ExeName)))throw new Exception("Dieser Ordner enthält andere Dateien. Bitte einen leeren Ordner auswählen.");}
 static long DirSize(string dir){return new DirectoryInfo(dir).EnumerateFiles("*",SearchOption.AllDirectories).Sum(f=>f.Length);}
 static void Report(Action<int,string> progress,int pct,string text){if(progress!=null)progress(pct,text);}
}

internal sealed class WizardForm : Form
{
 readonly Panel page; readonly Button next,back,cancel; readonly TextBox destination; readonly CheckBox shortcuts,launch;
 /// <summary>
 /// step selects the page: 0 welcome, 1 folder choice, 2 progress, 3 finished. busy is true while
 /// the install thread runs. required holds the byte count needed on disk.
 /// </summary>
 readonly Label space,progressText; readonly ProgressBar progress; readonly Image welcome,header; int step; bool busy; long required;
 [DllImport("dwmapi.dll")]static extern int DwmSetWindowAttribute(IntPtr hwnd,int attribute,ref int value,int size);
 public WizardForm(string directory)
 {
  Text="RALLANO Launcher Setup"; Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); Font=new Font("Segoe UI",9);
  BackColor=Color.FromArgb(18,18,18); ForeColor=Color.FromArgb(240,236,225); ClientSize=new Size(580,416); FormBorderStyle=FormBorderStyle.FixedDialog;
  MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen; welcome=ReadImage("welcome.bmp"); header=ReadImage("header.bmp");
  page=new Panel(); page.SetBounds(0,0,580,364); Controls.Add(page); var line=new Panel{BackColor=Color.FromArgb(90,90,90)}; line.SetBounds(0,364,580,1); Controls.Add(line);
  back=new Button{Text="< Zurück"}; next=new Button{Text="Weiter >"}; cancel=new Button{Text="Abbrechen"};
  back.SetBounds(287,378,88,26); next.SetBounds(378,378,88,26); cancel.SetBounds(479,378,88,26);
  foreach(var b in new[]{back,next,cancel}){b.ForeColor=Color.Black;b.BackColor=Color.FromArgb(240,240,240);Controls.Add(b);}
  var mark=Label("Rallano Studios",12,384,180,22,false); mark.ForeColor=Color.Gray; Controls.Add(mark);
  // Editing the path updates the free-space text immediately.
  destination=new TextBox{Text=directory,BackColor=Color.FromArgb(25,25,25),ForeColor=ForeColor}; destination.TextChanged+=(s,e)=>UpdateSpace();
  shortcuts=new CheckBox{Text="Verknüpfungen auf Desktop und im Startmenü",Checked=true,AutoSize=true};
  launch=new CheckBox{Text="RALLANO Launcher starten",Checked=true,AutoSize=true};
  space=new Label(); progressText=new Label(); progress=new ProgressBar();
  // Back only works from step 1 when nothing is running, because it is the only page where the
  // back button is visible.
  cancel.Click+=(s,e)=>Close(); back.Click+=(s,e)=>{if(step>0&&!busy){step--;Render();}};
  // Next does nothing on step 2; its button is disabled there anyway while busy.
  next.Click+=(s,e)=>{ if(step==0){step=1;Render();} else if(step==1)StartInstall(); else if(step==3){ if(launch.Checked) Setup.Launch(destination.Text); Close();} };
  // Closing is cancelled while the install thread runs, so the window cannot vanish mid-swap.
  FormClosing+=(s,e)=>{if(busy)e.Cancel=true;}; AcceptButton=next; CancelButton=cancel;
  // Required space is the sum of the uncompressed entry sizes plus this executable, which is
  // copied as uninstall.exe.
  using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
  using(var zip=new ZipArchive(stream,ZipArchiveMode.Read)) foreach(var e in zip.Entries) required+=e.Length;
  required+=new FileInfo(Assembly.GetExecutingAssembly().Location).Length;
  Render();
 }
 /// <summary>
 /// Any failure of the window-attribute call is ignored, so the form still opens.
 /// </summary>
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);try{int v=1;DwmSetWindowAttribute(Handle,20,ref v,4);}catch{}}
 /// <summary>
 /// The image is copied into a new Bitmap, so it stays valid after its resource stream is disposed.
 /// </summary>
 static Image ReadImage(string name){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))using(var i=Image.FromStream(s))return new Bitmap(i);}
 Label Label(string text,int x,int y,int width,int height,bool bold){return new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),Font=new Font(Font,bold?FontStyle.Bold:FontStyle.Regular)};}
 void AddHeader(string title,string text)
 {
  page.Controls.Add(new PictureBox{Image=header,SizeMode=PictureBoxSizeMode.StretchImage,Bounds=new Rectangle(405,0,175,67)});
  page.Controls.Add(Label(title,18,10,380,22,true)); page.Controls.Add(Label(text,18,33,378,34,false));
  page.Controls.Add(new Panel{BackColor=Color.Gray,Bounds=new Rectangle(0,67,580,1)});
 }
 void Render()
 {
  // Each render clears the page and re-adds controls. Shared controls such as destination and the
  // checkboxes are reused, so their values survive paging.
  page.Controls.Clear(); back.Visible=step==1; next.Enabled=!busy; cancel.Enabled=!busy;
  if(step==0)
  {
   page.Controls.Add(new PictureBox{Image=welcome,SizeMode=PictureBoxSizeMode.StretchImage,Bounds=new Rectangle(0,0,191,364)});
   var big=Label("Willkommen im\nRALLANO Launcher",211,22,350,74,true); big.Font=new Font("Segoe UI",20,FontStyle.Bold); page.Controls.Add(big);
   page.Controls.Add(Label("Deine Spiele von RALLANO STUDIOS.\n\nDieses Setup installiert den RALLANO Launcher.\nSpiele kannst du danach in deiner Bibliothek herunterladen, aktualisieren und starten.\n\nDeine Einstellungen und Spielstände bleiben bei einem Launcher-Update erhalten.\n\nMit Weiter geht es los.",211,119,340,220,false));
   next.Text="Weiter >";
  }
  else if(step==1)
  {
   AddHeader("Zielverzeichnis auswählen","Wähle den Ordner, in dem der RALLANO Launcher installiert werden soll.");
   page.Controls.Add(Label("Der Launcher wird in das unten angegebene Verzeichnis installiert.\nKlicke auf Durchsuchen, um einen anderen Ordner auszuwählen.",20,87,540,60,false));
   var group=new GroupBox{Text="Zielverzeichnis",ForeColor=ForeColor,Bounds=new Rectangle(20,185,540,72)};
   destination.SetBounds(12,28,395,24); group.Controls.Add(destination);
   var browse=new Button{Text="Durchsuchen …",ForeColor=Color.Black,BackColor=Color.WhiteSmoke,Bounds=new Rectangle(416,25,112,28)};
   // The chosen folder gets a "RALLANO Launcher" subfolder appended, so picking a drive or a
   // crowded folder still targets a dedicated directory.
   browse.Click+=(s,e)=>{using(var dialog=new FolderBrowserDialog{SelectedPath=destination.Text}) if(dialog.ShowDialog(this)==DialogResult.OK)destination.Text=Path.Combine(dialog.SelectedPath,"RALLANO Launcher");};
   group.Controls.Add(browse); page.Controls.Add(group);
   shortcuts.Location=new Point(20,268); page.Controls.Add(shortcuts);
   space.SetBounds(20,301,540,48); page.Controls.Add(space); UpdateSpace();
   next.Text="Installieren";
  }
  else if(step==2)
  {
   AddHeader("RALLANO Launcher wird installiert","Bitte warte, bis die Installation abgeschlossen ist.");
   progress.SetBounds(20,180,540,20); progressText.SetBounds(20,212,540,70); page.Controls.Add(progress); page.Controls.Add(progressText);
   next.Text="Installieren";
  }
  else
  {
   AddHeader("Installation abgeschlossen","RALLANO Launcher "+BuildInfo.Version+" ist bereit.");
   page.Controls.Add(Label("Du kannst jetzt deine freigeschalteten Spiele herunterladen.\nWeitere Launcher-Updates findest du in den Einstellungen.",20,110,540,70,false));
   launch.Location=new Point(20,200); page.Controls.Add(launch);
   next.Text="Fertigstellen"; cancel.Visible=false;
  }
 }
 void UpdateSpace()
 {
  string free="nicht ermittelbar";
  // Any invalid path or unreadable drive leaves the free-space text at "nicht ermittelbar".
  try{var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination.Text)));double gb=drive.AvailableFreeSpace/1073741824.0;free=gb.ToString("N1")+" GB";}catch{}
  // Sizes use binary units. For example, required=52,428,800 bytes is shown as 50.0 MB, formatted
  // with one decimal in the current culture.
  space.Text="Benötigter Speicher: "+(required/1048576.0).ToString("N1")+" MB\nVerfügbarer Speicher: "+free;
 }
 void StartInstall()
 {
  string dir;
  try
  {
   dir=Path.GetFullPath(destination.Text.Trim());
   string normal=dir.TrimEnd('\\');
   // A drive root is rejected. For "C:\", both the trimmed path and the trimmed root are "C:".
   if(string.Equals(normal,Path.GetPathRoot(dir).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new Exception("Bitte einen eigenen Programmordner auswählen.");
   Setup.RefuseForeignFolder(dir);
   var root=Path.GetPathRoot(dir); var drive=new DriveInfo(root);
   if(drive.AvailableFreeSpace<required)throw new Exception("Auf diesem Laufwerk ist nicht genügend Speicher frei.");
  }
  catch(Exception e){MessageBox.Show(this,e.Message,"Installationsordner prüfen",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
  // The checkbox value is copied to a local before the thread starts, so the worker never reads
  // the control.
  destination.Text=dir; bool links=shortcuts.Checked; busy=true; step=2; Render();
  new Thread(()=>{
   // Progress updates are marshalled to the UI thread with BeginInvoke, and the value is clamped
   // to 100 to fit the progress bar's range.
   try{ Setup.Install(dir,links,(pct,text)=>BeginInvoke(new Action(()=>{progress.Value=Math.Min(100,pct);progressText.Text=text;})));
    BeginInvoke(new Action(()=>{busy=false;step=3;Render();}));
   }catch(Exception e){BeginInvoke(new Action(()=>{busy=false;step=1;Render();MessageBox.Show(this,e.Message,"Installation fehlgeschlagen",MessageBoxButtons.OK,MessageBoxIcon.Error);}));}
  }){IsBackground=true}.Start();
 }
 /// <summary>
 /// The two resource images are created by this form, so it disposes them with itself.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){welcome.Dispose();header.Dispose();}base.Dispose(disposing);}
}
/// <summary>
/// The version shown on the finish page and written as DisplayVersion in the uninstall entry.
/// </summary>
internal static class BuildInfo{public const string Version="0.2.14";}
