/*
 * Provides the appearance settings dialog and the two custom-drawn controls it uses. DesignDialog
 * keeps one Appearance draft. The mode dropdown, the five swatches, the colour picker and the hex
 * box all feed that draft through RefreshDraft, which previews it and repaints every control with
 * a Palette built from it. ToneCombo and ToneButton draw themselves from that Palette and fall
 * back to stock drawing while it is null. ReadingWord and ReadingPolicy are plain settings holders
 * with non-null defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CylaVik.Reader{
    /// <summary>Paletteの色で描く丸角ドロップダウン。</summary>
    sealed class ToneCombo:ComboBox{
        /// <summary>
        /// WM_PRINT and WM_PRINTCLIENT are included so that printed or captured images of the
        /// control get the custom field drawing and not the stock one.
        /// </summary>
        const int WM_PAINT=0xF, WM_PRINT=791, WM_PRINTCLIENT=792;
        /// <summary>
        /// While this is null, WndProc leaves painting to the base control.
        /// </summary>
        internal Palette Colors;
        static readonly bool OnMono=Type.GetType("Mono.Runtime")!=null;
        [DllImport("user32.dll")] static extern IntPtr BeginPaint(IntPtr hwnd,out PaintInfo info);
        [DllImport("user32.dll")] static extern bool EndPaint(IntPtr hwnd,ref PaintInfo info);
        [DllImport("user32.dll")] static extern bool GetComboBoxInfo(IntPtr hwnd,ref ComboInfo info);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd,out Rect r);
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd,IntPtr region,bool redraw);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int x,int y,int right,int bottom,int ellipseWidth,int ellipseHeight);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        internal IntPtr ListHandle(){
            // GetComboBoxInfo only fills the struct when Size holds its byte size, so Size is set
            // before the call; a failed call yields IntPtr.Zero.
            ComboInfo info=new ComboInfo{Size=Marshal.SizeOf(typeof(ComboInfo))};
            return GetComboBoxInfo(Handle,ref info)?info.List:IntPtr.Zero;
        }
        [StructLayout(LayoutKind.Sequential)] internal struct Rect{internal int Left,Top,Right,Bottom;}
        [StructLayout(LayoutKind.Sequential)] struct ComboInfo{
            /// <summary>
            /// Field order and types must match the Win32 COMBOBOXINFO layout, because the struct
            /// is marshalled by position.
            /// </summary>
            internal int Size; internal Rect Item,Button; internal int State; internal IntPtr Combo,Edit,List;
        }
        [StructLayout(LayoutKind.Sequential)] struct PaintInfo{
            internal IntPtr DC; internal int Erase; internal Rect Area; internal int Restore,Update;
            /// <summary>
            /// The 32 reserved bytes complete the Win32 PAINTSTRUCT size, so BeginPaint does not
            /// write past the struct.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray,SizeConst=32)] internal byte[] Reserved;
        }
        /// <summary>
        /// OwnerDrawFixed routes each list row through OnDrawItem, and DropDownList means there is
        /// no edit box for WndProc's painting to cover.
        /// </summary>
        internal ToneCombo(){DropDownStyle=ComboBoxStyle.DropDownList;FlatStyle=FlatStyle.Flat;DrawMode=DrawMode.OwnerDrawFixed;}
        /// <summary>
        /// Each row gets 6 px more than the font height, so a 17 px font gives 23 px rows.
        /// </summary>
        protected override void OnFontChanged(EventArgs e){base.OnFontChanged(e);ItemHeight=Font.Height+6;}
        protected override void OnDropDown(EventArgs e){
            base.OnDropDown(e);Invalidate();
            // The rounding is deferred because the list window is not yet sized when OnDropDown
            // runs; the lambda bails out if the list has closed or the control is gone.
            BeginInvoke(new Action(()=>{
                if(IsDisposed||!DroppedDown)return;IntPtr list=ListHandle();Rect r;
                if(list==IntPtr.Zero||!GetWindowRect(list,out r))return;int radius;
                // CreateRoundRectRgn takes corner ellipse sizes, so the 10 px radius is doubled:
                // 20 at 96 DPI, 30 at 144 DPI.
                using(Graphics g=this.CreateGraphics())radius=(int)Math.Round(10*g.DpiX/96f*2f);
                IntPtr rgn=CreateRoundRectRgn(0,0,r.Right-r.Left+1,r.Bottom-r.Top+1,radius,radius);
                // After a successful SetWindowRgn the system owns the region, so it is deleted
                // only when the call fails.
                if(rgn!=IntPtr.Zero&&SetWindowRgn(list,rgn,true)==0)DeleteObject(rgn);
            }));
        }
        protected override void OnDropDownClosed(EventArgs e){base.OnDropDownClosed(e);Invalidate();}
        protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
        protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
        /// <summary>
        /// For the three paint messages, the field is drawn here and the base is bypassed; tiny
        /// sizes are skipped because the inset rectangles would go negative.
        /// </summary>
        protected override void WndProc(ref Message m){
            if((m.Msg==WM_PAINT||m.Msg==WM_PRINTCLIENT||m.Msg==WM_PRINT)&&Colors!=null&&!IsDisposed&&Width>=8&&Height>=8){
                // Mono's message loop hangs unless its own paint start runs, and its messages carry
                // no Windows device context, so there the base paints first and the field is drawn
                // over it.
                if(OnMono){base.WndProc(ref m);if(m.Msg==WM_PAINT)using(Graphics g=CreateGraphics())PaintField(g);return;}
                // A non-zero WParam is a device context supplied by the sender, so the field is
                // drawn into it directly.
                if(m.WParam!=IntPtr.Zero){using(Graphics g=Graphics.FromHdc(m.WParam))PaintField(g);m.Result=IntPtr.Zero;return;}
                // BeginPaint and EndPaint validate the update region; without them Windows would
                // keep sending WM_PAINT. EndPaint sits in finally so it runs even if drawing
                // throws.
                if(m.Msg==WM_PAINT){PaintInfo info;IntPtr dc=BeginPaint(m.HWnd,out info);
                    try{
                        if(dc!=IntPtr.Zero)using(Graphics g=Graphics.FromHdc(dc))PaintField(g);
                    }finally{EndPaint(m.HWnd,ref info);}
                    m.Result=IntPtr.Zero;return;}
            }
            base.WndProc(ref m);
        }
        void PaintField(Graphics g){
            Palette p=Colors;float s=g.DpiX/96f;
            bool active=Focused||DroppedDown;Color bg=!Enabled?p.Subtle:p.Surface;
            Color ink=Enabled?p.Ink:p.Muted;g.SmoothingMode=SmoothingMode.None;
            using(SolidBrush b=new SolidBrush(Parent==null?p.Surface:Parent.BackColor))g.FillRectangle(b,ClientRectangle);
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // The rectangle is inset by half the stroke so the pen stays inside the control.
            // Focused at 1.5× scale: stroke 3, rect from 1.5 with width Width−3.
            float stroke=active?2*s:Math.Max(1,s);RectangleF rect=new RectangleF(stroke/2,stroke/2,Width-stroke,Height-stroke);
            using(GraphicsPath path=Palette.Shape(rect,10*s))
            using(SolidBrush back=new SolidBrush(bg))
            using(Pen pen=new Pen(active?p.Focus:p.ControlLine,stroke)){g.FillPath(back,path);g.DrawPath(pen,path);}
            // The text gets the width between a left pad and a 24-unit strip on the right that is
            // reserved for the arrow.
            int pad=(int)Math.Ceiling(10*s),arrow=(int)Math.Ceiling(24*s);
            string text=SelectedIndex<0?"":GetItemText(SelectedItem);
            TextRenderer.DrawText(g,text,Font,new Rectangle(pad,0,Math.Max(0,Width-pad-arrow),Height),ink,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            // The chevron flips with the dropdown state. Closed at scale 1, the ends sit at
            // Height/2−1 and the tip 3 px lower, pointing down; when open the tip points up.
            float mark=Width-14*s,center=Height/2f+(DroppedDown?s:-s);float y=(DroppedDown?-1:1)*3*s;
            using(Pen pen=new Pen(Enabled?p.Muted:p.ControlLine,Math.Max(1.4f,1.5f*s))){pen.StartCap=pen.EndCap=LineCap.Round;pen.LineJoin=LineJoin.Round;g.DrawLines(pen,new[]{new PointF(mark-4*s,center),new PointF(mark,center+y),new PointF(mark+4*s,center)});}
        }
        protected override void OnDrawItem(DrawItemEventArgs e){
            // With no Palette, selected rows use the system highlight; otherwise they use
            // Palette.Solid, with ink from Palette.On for that background.
            bool selected=(e.State&DrawItemState.Selected)!=0;Color bg=selected?(Colors==null?SystemColors.Highlight:Colors.Solid):BackColor;
            Color ink=selected?Palette.On(bg):ForeColor;
            using(SolidBrush b=new SolidBrush(bg))e.Graphics.FillRectangle(b,e.Bounds);
            // Index is −1 when there is no item to draw, so an empty string is drawn.
            string text=e.Index<0?"":GetItemText(Items[e.Index]);
            TextRenderer.DrawText(e.Graphics,text,e.Font,e.Bounds,ink,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }
    }
    /// <summary>Paletteの色で描く丸角ボタン。</summary>
    sealed class ToneButton:Button{
        /// <summary>
        /// Primary selects the filled style, Picked marks the chosen swatch, UpdateAvailable
        /// overrides both with fixed colours, and ShowStatusDot adds a dot at the top right.
        /// </summary>
        internal bool Primary,Picked;internal bool UpdateAvailable,ShowStatusDot;
        internal Color? Swatch;
        /// <summary>
        /// These hover and press flags are kept by the mouse and key handlers and only steer which
        /// colour OnPaint uses.
        /// </summary>
        bool over,down;
        internal Palette Colors;
        internal ToneButton(){
            SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer,true);
            FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;
        }
        protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);over=true;Invalidate();}
        protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);over=down=false;Invalidate();}
        protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);down=true;Invalidate();}
        protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);down=false;Invalidate();}
        /// <summary>
        /// Only Space shows the pressed look, but any key release clears it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);if(e.KeyCode==Keys.Space){down=true;Invalidate();}}
        protected override void OnKeyUp(KeyEventArgs e){base.OnKeyUp(e);down=false;Invalidate();}
        protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);down=false;Invalidate();}
        protected override void OnPaint(PaintEventArgs e){
            Palette p=Colors;if(p==null){base.OnPaint(e);return;}
            // Sizes under 4 px stop after clearing, since the 1 px inset path would degenerate.
            Graphics g=e.Graphics;float s=g.DpiX/96f;g.Clear(BackColor);if(Width<4||Height<4)return;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            // Disabled wins first. Primary buttons step through Solid, Hover and Pressed; other
            // buttons turn Soft when hovered, pressed or picked.
            Color bg=!Enabled?p.Subtle:Primary?(down?p.Pressed:over?p.Hover:p.Solid):(over||Picked||down?p.Soft:p.Surface);
            // When enabled, UpdateAvailable replaces the palette fill with three fixed colours for
            // rest, hover and press.
            if(Enabled&&UpdateAvailable)bg=down?Color.FromArgb(147,23,46):over?Color.FromArgb(197,32,63):Color.FromArgb(181,26,55);
            Color ink=!Enabled?p.Muted:UpdateAvailable?Color.White:Primary?Palette.On(bg):p.Ink;
            // The pen colour follows the same precedence as the fill. A picked swatch gets a 2 px
            // Focus-coloured border; a primary button's border matches its fill.
            using(GraphicsPath path=Palette.Shape(new RectangleF(1,1,Width-2,Height-2),10*s))
            using(SolidBrush b=new SolidBrush(bg))
            using(Pen pen=new Pen(Enabled?UpdateAvailable?Color.FromArgb(247,105,124):Picked?p.Focus:Primary?bg:p.ControlLine:p.Line,Picked?2:1)){g.FillPath(b,path);g.DrawPath(pen,path);}
            Rectangle r=ClientRectangle;
            if(Swatch!=null){
                // A swatch shows a centred circle 14 units across in place of its text; at 96 DPI
                // on a 40×30 button it starts at (13, 8).
                int d=(int)(14*s),x=(Width-d)/2,y=(Height-d)/2;
                using(SolidBrush b=new SolidBrush(Swatch.Value))
                using(Pen pen=new Pen(p.ControlLine)){g.FillEllipse(b,x,y,d,d);g.DrawEllipse(pen,x,y,d,d);}
            }else TextRenderer.DrawText(g,Text,Font,r,ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            if(ShowStatusDot)using(SolidBrush dot=new SolidBrush(p.Good))g.FillEllipse(dot,Width-10f*s,3*s,5*s,5*s);
            // The focus ring is inset 4 px. On filled buttons it uses the ink colour so it
            // contrasts with the fill.
            if(Focused&&ShowFocusCues)using(GraphicsPath path=Palette.Shape(new RectangleF(4,4,Width-8,Height-8),7*s))using(Pen pen=new Pen(Primary||UpdateAvailable?ink:p.Focus,2))g.DrawPath(pen,path);
        }
    }
    sealed class DesignDialog:Form{
        /// <summary>
        /// preview runs on every draft change and commit only on Save. syncing stops RefreshDraft
        /// while SetDraft writes several controls.
        /// </summary>
        readonly Action<Appearance> preview,commit;internal Appearance Draft;bool syncing;
        static Label Caption(string s){return new Label{Text=s,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Margin=Padding.Empty};}
        static ToneButton ActionButton(string s){return new ToneButton{Text=s,Dock=DockStyle.Fill,Margin=new Padding(2)};}
        readonly ComboBox mode=new ToneCombo();readonly ToneButton[] swatches=new ToneButton[5];
        readonly TextBox hex=new TextBox();readonly Label error=new Label(),selection=new Label();
        readonly ToneButton save=new ToneButton();readonly ToolTip tips=new ToolTip();
        internal DesignDialog(Appearance current,Action<Appearance> preview,Action<Appearance> commit){
            this.SuspendLayout();
            // The draft is built from current's mode and accent; current is not referenced after
            // this.
            this.preview=preview;this.commit=commit;Draft=Appearance.Make(current.ModePreference,current.AccentHex);
            AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Yu Gothic UI",10);
            Text="デザイン";StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MinimizeBox=MaximizeBox=false;ShowInTaskbar=false;ClientSize=new Size(446,313);
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=8};
            // The eight fixed row heights total 259 px, which fits inside the 313 px client height
            // less 32 px of padding at 96 DPI.
            foreach(int height in new[]{25,34,28,38,27,36,29,42})root.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
            Controls.Add(root);root.Controls.Add(Caption("明るさ"),0,0);
            mode.DropDownStyle=ComboBoxStyle.DropDownList;mode.Dock=DockStyle.Fill;mode.AccessibleName="明るさ";
            mode.Items.AddRange(new object[]{"システムに合わせる","ライト","ダーク"});root.Controls.Add(mode,0,1);
            selection.Dock=DockStyle.Fill;selection.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(selection,0,2);
            var palette=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=5};
            root.Controls.Add(palette,0,3);
            // The loop index is copied into local so each click handler captures its own index and
            // not the shared loop variable.
            for(int i=0;i<5;i++){int local=i;
                palette.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
                var button=swatches[i]=ActionButton(Appearance.Names[i]);
                button.Swatch=Palette.C(Appearance.Colors[i]);button.AccessibleName=Appearance.Names[i];
                tips.SetToolTip(button,Appearance.Names[i]+" "+Appearance.Colors[i]);
                // A swatch click only writes hex text. TextChanged then runs RefreshDraft, so
                // swatches, the picker and typing all take the same path.
                button.Click+=(s,e)=>hex.Text=Appearance.Colors[local];palette.Controls.Add(button,i,0);
            }
            root.Controls.Add(Caption("カスタムカラー"),0,4);
            var customLayout=new TableLayoutPanel{Dock=DockStyle.Fill,Margin=Padding.Empty,ColumnCount=2};
            customLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            customLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,112));
            root.Controls.Add(customLayout,0,5);
            hex.Anchor=AnchorStyles.Left|AnchorStyles.Right;
            hex.AccessibleName="カラーコード";customLayout.Controls.Add(hex,0,0);
            var custom=ActionButton("色を選ぶ");
            // The picker starts from the draft accent, and its result is written as #RRGGBB in
            // upper-case hex with alpha dropped.
            customLayout.Controls.Add(custom,1,0);custom.Click+=(s,e)=>{using(var dialog=new ColorDialog{FullOpen=true,Color=Palette.C(Draft.AccentHex)})if(dialog.ShowDialog(this)==DialogResult.OK)hex.Text=string.Format("#{0:X2}{1:X2}{2:X2}",dialog.Color.R,dialog.Color.G,dialog.Color.B);};
            error.Dock=DockStyle.Fill;error.Tag="error";error.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(error,0,6);
            var actions=new TableLayoutPanel{ColumnCount=3,Dock=DockStyle.Fill,Margin=Padding.Empty};
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,48));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,28));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,24));
            root.Controls.Add(actions,0,7);
            ToneButton reset=ActionButton("初期デザインに戻す"),cancel=ActionButton("キャンセル");
            save.Text="保存";save.Primary=true;save.Dock=DockStyle.Fill;save.Margin=new Padding(2);
            foreach(var layout in new[]{actions,palette,customLayout})layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            actions.Controls.Add(reset);actions.Controls.Add(cancel);actions.Controls.Add(save);
            // Reset loads a default-constructed Appearance through SetDraft, so the controls and
            // the draft stay consistent.
            reset.Click+=(s,e)=>SetDraft(new Appearance());cancel.DialogResult=DialogResult.Cancel;
            CancelButton=cancel;AcceptButton=save;
            save.Click+=(s,e)=>{
                // IO and access failures leave the dialog open with a message. Any other exception
                // from commit propagates out of the handler.
                try{commit(Draft);DialogResult=DialogResult.OK;}
                catch(System.IO.IOException){error.Text="設定を保存できません。保存先を確認してください。";}
                catch(UnauthorizedAccessException){error.Text="設定フォルダーに書き込めません。";}
            };
            // The handlers are attached before SetDraft so its final RefreshDraft runs with the
            // handlers in place.
            hex.TextChanged+=(s,e)=>RefreshDraft();mode.SelectedIndexChanged+=(s,e)=>RefreshDraft();SetDraft(Draft);this.ResumeLayout(true);
        }
        void SetDraft(Appearance a){
            // Any preference other than "dark" or "light" maps to index 0.
            syncing=true;mode.SelectedIndex=a.ModePreference=="dark"?2:a.ModePreference=="light"?1:0;
            // syncing is cleared before the single RefreshDraft, so the mode change and the hex
            // change produce one preview instead of two partial ones.
            hex.Text=a.AccentHex;syncing=false;RefreshDraft();
        }
        void RefreshDraft(){
            if(syncing)return;
            // A null from Appearance.Hex disables Save and shows the format message.
            string normalized=Appearance.Hex(hex.Text);save.Enabled=normalized!=null;
            error.Text=normalized==null?"# と6桁の半角英数字（0–9、A–F）で入力してください。":"";
            // With invalid hex, the mode still updates but the previous accent is kept. The draft
            // always holds a usable colour.
            Draft=Appearance.Make(mode.SelectedIndex==2?"dark":mode.SelectedIndex==1?"light":"system",normalized??Draft.AccentHex);
            // Matching uses an exact string compare against the preset list, so an accent that
            // matches no preset is labelled custom.
            int pick=Array.IndexOf(Appearance.Colors,Draft.AccentHex);selection.Text="カラー  /  "+(pick<0?"カスタム":Appearance.Names[pick]);
            for(int i=0;i<swatches.Length;i++)swatches[i].Picked=i==pick;preview(Draft);Apply();
        }
        /// <summary>
        /// A new Palette is built from the draft and the current system dark setting on every call,
        /// then repaints the dialog's controls.
        /// </summary>
        internal void Apply(){new Palette(Draft,Palette.SystemDark()).PaintControls(this);}
        /// <summary>
        /// Apply runs before base.OnShown so the dialog is repainted from the draft before Shown
        /// handlers run.
        /// </summary>
        protected override void OnShown(EventArgs e){Apply();base.OnShown(e);}
        /// <summary>
        /// The ToolTip is not in the Controls collection, so it is disposed here.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);}
    }
    sealed class ReadingWord{
        public string Term{get;set;}public string Reading{get;set;}
    }
    sealed class ReadingPolicy{
        public bool Enabled{get;set;}public ReadingWord[] Words{get;set;}
        /// <summary>
        /// Defaults are enabled with an empty, non-null word array, so callers can enumerate Words
        /// without a null check.
        /// </summary>
        public ReadingPolicy(){Enabled=true;Words=new ReadingWord[0];}
    }
}
