// Stand-in for the RALLANO Launcher, the outside program that Setup installs: a window that shows
// the folder it runs in, and nothing more.
using System; using System.Windows.Forms;
internal static class Launcher
{
 [STAThread] static void Main()
 {
  var form=new Form{Text="RALLANO Launcher",Width=520,Height=120};
  form.Controls.Add(new Label{Text=Environment.CurrentDirectory,Dock=DockStyle.Fill});
  Application.Run(form);
 }
}
