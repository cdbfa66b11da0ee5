// Stand-in for Windows' WScript.Shell: CreateShortcut and a shortcut whose Save writes its four
// values to the .lnk path as plain text lines, not a real Windows shortcut. Its folder is made
// where missing, as a Windows profile always has its desktop.
using System.IO;
namespace WScript
{
 public class Shell{public Shortcut CreateShortcut(string path){return new Shortcut{path=path};}}
 public class Shortcut
 {
  internal string path;
  public string TargetPath{get;set;} public string WorkingDirectory{get;set;} public string IconLocation{get;set;} public string Description{get;set;}
  public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); File.WriteAllLines(path,new[]{TargetPath,WorkingDirectory,IconLocation,Description});}
 }
}
