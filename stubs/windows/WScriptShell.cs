// Stand-in for Windows (compiled into non-Windows builds only): the "WScript.Shell" COM object that
// the installer creates for its desktop shortcut. Microsoft.VisualBasic.Interaction.CreateObject finds
// it by its ProgId under Mono. A shortcut is kept as plain text lines (TargetPath, Arguments,
// WorkingDirectory), not in the Windows .lnk format.
using System.Runtime.InteropServices;
[ProgId("WScript.Shell")]
public class WScriptShell
{
 public Shortcut CreateShortcut(string path)=>new Shortcut(path);
 public class Shortcut
 {
  readonly string path;
  public string TargetPath="",Arguments="",WorkingDirectory="";
  public Shortcut(string path){this.path=path;if(!File.Exists(path))return;var lines=File.ReadAllLines(path);TargetPath=lines[0];Arguments=lines[1];WorkingDirectory=lines[2];}
  public void Save()=>File.WriteAllLines(path,[TargetPath,Arguments,WorkingDirectory]);
 }
}
