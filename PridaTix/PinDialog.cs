/*
 * A modal dialog that collects a card PIN for one login challenge and passes it to the login flow.
 * The constructor places each control on a canvas panel under a string key, and the keyed
 * rectangles from LoginLayout.Pin position them, first at scale 1 and again at the real scale once
 * the dialog is shown. Approve hands the PIN to flow.Approve and keeps the result for the caller
 * to collect with TakeApproval after the dialog closes with OK. A 500 ms timer aborts the dialog
 * once the flow is inactive or the challenge expires. Closing, aborting and disposing all clear
 * the PIN box and any held approval.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PridaTix;

internal sealed class PinDialog : Form
{
    private readonly LoginFlow flow;
    private readonly WindowAttention windowAttention;
    private readonly Form parentForm;
    private readonly ChallengeInfo challenge;
    private readonly TextBox pin;
    private readonly Label status;
    private readonly Panel canvas;
    /// <summary>
    /// Keys must match the keys of the layout plan, since both layout loops index this dictionary
    /// with every plan key and would throw KeyNotFoundException on a missing one.
    /// </summary>
    private readonly Dictionary<string,Control> fields=new();
    /// <summary>
    /// Set only by Approve and handed out once by TakeApproval; Abort and Dispose blank its Pin and
    /// drop it.
    /// </summary>
    private LoginApproval? approval;
    private readonly System.Windows.Forms.Timer timer=new(){Interval=500};
    internal PinDialog(LoginFlow login,ChallengeInfo request,string owner,Form parent)
    {
        flow=login; challenge=request; parentForm=parent; windowAttention=new WindowAttention(this);
        Text="Valvania • E-imza PIN onayı"; Font=new Font("Tahoma",8.5f); AutoScaleMode=AutoScaleMode.None; AutoSize=false;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
        StartPosition=FormStartPosition.Manual; ShowInTaskbar=false; TopMost=false;
        BackColor=Color.FromArgb(218,221,227); var surface=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; canvas=new Panel{BackColor=BackColor}; surface.Controls.Add(canvas); Controls.Add(surface);
        var heading=TextLabel("Girişi onaylayın",true); heading.Font=new Font("Tahoma",11,FontStyle.Bold); Add("heading",heading);
        Add("identity",new Label{Text=owner+"\r\n"+challenge.Origin,Font=new Font("Tahoma",9,FontStyle.Bold),Padding=new Padding(10,6,10,6),BackColor=SystemColors.ControlLight,ForeColor=Theme.Ink,AutoEllipsis=true,UseMnemonic=false});
        Add("prompt",TextLabel("Kart PIN kodu"));
        pin=new TextBox{UseSystemPasswordChar=true,Font=new Font("Tahoma",11),AccessibleName="Seçilen e-imzanın PIN kodu"}; Add("pin",pin);
        var show=new CheckBox{Text="PIN kodunu göster",AutoSize=false,ForeColor=LoginView.Navy}; show.CheckedChanged+=(s,e)=>pin.UseSystemPasswordChar=!show.Checked; Add("show",show);
        status=TextLabel("PIN yalnızca seçtiğiniz kartta kullanılır.\r\nSiteye gönderilmez."); status.ForeColor=Color.FromArgb(75,85,100); Add("status",status);
        var ok=LoginView.Button("İmzala ve giriş yap",true); ok.Click+=(s,e)=>Approve(); Add("sign",ok);
        var no=LoginView.Button("Vazgeç"); no.DialogResult=DialogResult.Cancel; Add("cancel",no); AcceptButton=ok; CancelButton=no;
        // Provisional layout at width 360 and scale 1, with the client height ending 16 pixels
        // below the sign button; LayoutOnShown replaces it.
        var plan=LoginLayout.Pin(360,1); ClientSize=new Size(360,plan["sign"].Bottom+16); canvas.Size=ClientSize;
        foreach(var item in plan)fields[item.Key].Bounds=item.Value;
        // Clearing on FormClosing empties the PIN box on every close path, including the Cancel
        // button.
        Shown+=LayoutOnShown; FormClosing+=(s,e)=>pin.Clear(); timer.Tick+=(s,e)=>{if(!flow.IsActive()||DateTimeOffset.UtcNow>=challenge.Expires)Abort();}; timer.Start();
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated id, so each key can be registered only once.
    /// </summary>
    private void Add(string id,Control control){fields.Add(id,control);canvas.Controls.Add(control);}

    private static Label TextLabel(string text,bool bold=false)=>new()
    {
        Text=text,AutoSize=false,ForeColor=LoginView.Navy,
        Font=new Font("Tahoma",8.5f,bold?FontStyle.Bold:FontStyle.Regular),UseMnemonic=false,TextAlign=ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// The timer is stopped before Close so a late tick cannot run Abort, which would call
    /// ClearApproval and drop the approval just stored.
    /// </summary>
    private void Approve()
    {
        if (!flow.IsActive()) { Abort(); return; }
        if (string.IsNullOrWhiteSpace(pin.Text)) { status.Text="PIN kodunu girin."; status.ForeColor=Color.FromArgb(160,30,30); pin.Focus(); return; }
        // The PIN box is cleared straight after this call whatever the result, and a null approval
        // aborts the dialog.
        approval=flow.Approve(pin.Text);
        pin.Clear();
        if (approval is null) { Abort(); return; }
        timer.Stop();
        DialogResult=DialogResult.OK; Close(); 
    }

    internal void BringForward()=>windowAttention.Show();
    /// <summary>
    /// Returns the approval and forgets it, so a second call returns null.
    /// </summary>
    internal LoginApproval? TakeApproval(){var taken=approval;approval=null;return taken;}
    /// <summary>
    /// Blanks the PIN held by the approval before dropping the reference.
    /// </summary>
    internal void ClearApproval(){if(approval is not null)approval.Pin="";approval=null;}

    internal void Abort()
    {
        ClearApproval();
        pin.Clear();
        timer.Stop();
        // Skips closing a dialog that is already disposed.
        if (!IsDisposed) { DialogResult=DialogResult.Cancel; Close(); }
    }

    protected override void Dispose(bool disposing)
    {
        // Clears the PIN box and any held approval, stops and disposes the timer, and disposes the
        // window attention helper before the base disposes the controls.
        if(disposing){windowAttention.Dispose();timer.Stop();timer.Dispose();pin.Clear();ClearApproval();}
        base.Dispose(disposing);
    }

    private void LayoutOnShown(object? s,EventArgs e)
    {
        // Uses whichever is larger, system DPI or font growth. For example, 144 DPI gives 1.5, so
        // the base width of 360 becomes 540.
        float scale=Math.Max(ApplicationConfiguration.SystemDpi/96f,Font.Height/17f);
        int width=(int)Math.Ceiling(360*scale);
        var plan=LoginLayout.Pin(width,scale);
        // Bottom margin scales with the layout, e.g. 16 at scale 1.5 becomes 24.
        int height=plan["sign"].Bottom+(int)Math.Ceiling(16*scale);
        Rectangle safe=(parentForm is null?Screen.FromControl(this):Screen.FromControl(parentForm)).WorkingArea;
        // The client size is fitted against the working area, with the window frame size from
        // SizeFromClientSize(Size.Empty) passed along; the canvas keeps the full size, so the
        // auto-scrolling surface panel can scroll when the client is smaller.
        ClientSize=LoginLayout.FitClient(new Size(width,height),safe.Size,SizeFromClientSize(Size.Empty),scale);
        canvas.Size=new Size(width,height);
        foreach(var item in plan)
        {
            Control control=fields[item.Key];
            Rectangle bounds=item.Value;
            if(item.Key=="pin")
            {
                // Keeps the text box at its preferred height, centred in its slot; e.g. a 40-pixel
                // slot with a preferred height of 26 moves down 7 and becomes 26 high.
                int exact=pin.PreferredSize.Height; bounds.Y+=(bounds.Height-exact)/2; bounds.Height=exact;
            }
            control.Bounds=bounds;
        }
        // Centred over the parent window when there is one, otherwise over the working area.
        Location=LoginLayout.CenterPopup(parentForm?.Bounds??safe,Size,safe);
        windowAttention.Show();
        pin.Focus();
    }
}
