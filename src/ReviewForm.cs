/*
 * Shows a fixed-size dialog that lists the chosen tweaks as bullets with localized titles and
 * returns the choice through DialogResult: Apply sets OK, Cancel sets Cancel, and both close the
 * form. If any tweak has type "appx", a red warning and a confirmation checkbox appear, and Apply
 * stays disabled until the box is ticked.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Windows.Forms;
namespace DallaRio {
public class ReviewForm:LocalizedForm {
    public ReviewForm(List<Tweak> items){
        Text="Review changes · seltanor"; Icon=Program.AppIcon; BackColor=Theme.Bg; ForeColor=Theme.Text; Font=Theme.Font(10,FontStyle.Regular);
        StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(670,530); FormBorderStyle=FormBorderStyle.FixedDialog;
        MinimizeBox=false; MaximizeBox=false;
        Controls.Add(Theme.Label("Review your selection",26,23,615,39,22,null,FontStyle.Bold));
        Controls.Add(Theme.Label(items.Count+" changes · Original values will be backed up",28,72,615,27,10,Theme.Muted));
        var list=new TextBox{Location=new Point(28,117),Size=new Size(613,238),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,
            BackColor=Theme.Panel,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,Font=Theme.Font(10,FontStyle.Regular),
            Text=string.Join("\r\n\r\n",items.Select(x=>"• "+L10n.T(x.title)))};
        Controls.Add(list);
        bool hasRemove=items.Any(x=>x.type=="appx");
        var note=Theme.Label(hasRemove?"Warning: uninstalling apps can delete local app data. Apps must be reinstalled manually.":"Registry and power changes can be restored from backups. Some settings require signing out or restarting.",28,373,613,57,9,hasRemove?Theme.Red:Theme.Muted);
        Controls.Add(note);
        Button go=null; var agree=new CheckBox{Text="Confirm app removals and possible local data loss",ForeColor=Theme.Red,
            Location=new Point(28,426),Size=new Size(613,30),Visible=hasRemove};
        // The handler captures go while it is still null; the constructor assigns it on the next
        // line, before the user can tick the box, so the handler finds a button.
        Controls.Add(agree); agree.CheckedChanged+=delegate{go.Enabled=agree.Checked;};
        go=Theme.Button("Apply now",458,474,184,35,()=>{DialogResult=DialogResult.OK;Close();},true);
        // With no app removals, Apply starts enabled, and the hidden checkbox cannot change it.
        go.Enabled=!hasRemove; Controls.Add(go);
        var cancel=Theme.Button("Cancel",325,474,122,35,()=>{DialogResult=DialogResult.Cancel;Close();});
        Controls.Add(cancel); CancelButton=cancel;
    }
}
}
