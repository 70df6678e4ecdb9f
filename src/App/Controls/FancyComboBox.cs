/*
 * A self-painted drop-down picker. FancyComboBox draws its closed face, and a click or key calls
 * ToggleDropDown, which builds a fresh ItemDropDown popup holding an OwnerDrawListBox filled with
 * a copy of Items. A click or Return in the list closes the popup and calls CommitSelection, which
 * updates SelectedIndex and raises SelectionChangeCommitted. The popup's Closed handler clears
 * dropDown and droppedDown and records the close time, and ToggleDropDown uses that time to refuse
 * reopening for 250 ms. While open, the control's frame loses its bottom edge and the popup has a
 * square top with round bottom corners, so the two shapes line up as one outline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Licensing;
using Strings;

namespace App.Controls {
    internal sealed class FancyComboBox:Control {
        public FancyComboBox() {
            // 9.5 pt is the baseline that GetScale divides by, so at this font every scaled size
            // equals its nominal value.
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|ControlStyles.SupportsTransparentBackColor|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            BackColor=UiTheme.ColorSand;
            ForeColor=UiTheme.ColorInk;
            Cursor=Cursors.Hand;
            Font=new Font(StringTable.GetString86(),9.5f,FontStyle.Regular,GraphicsUnit.Point);
            Height=40;
            TabStop=true;
            AccessibleRole=AccessibleRole.ComboBox;
        }
        /// <summary>
        /// This is the live list, and editing it does not repaint or adjust selectedIndex, which is
        /// why SelectedItem checks the range again.
        /// </summary>
        public IList<object> Items { get { return this.items; } }
        public int SelectedIndex {
            get { return this.selectedIndex; }
            set {
                // Any out-of-range value becomes -1: with 3 items, setting 5 or -7 clears the
                // selection. The event fires only on a real change.
                var index=value<-1||value>=this.items.Count? -1:value;
                if(this.selectedIndex==index)
                    return;
                this.selectedIndex=index;
                Invalidate();
                SelectedIndexChanged?.Invoke(this,EventArgs.Empty);
            }
        }
        public object SelectedItem {
            get { return this.selectedIndex<0||this.selectedIndex>=this.items.Count? null:this.items[this.selectedIndex]; }
        }
        public event EventHandler SelectedIndexChanged;
        public event EventHandler SelectionChangeCommitted;
        public event EventHandler DropDown;
        public bool DroppedDown { get { return this.droppedDown; } }
        /// <summary>
        /// SelectedIndexChanged fires only if the index differs, but SelectionChangeCommitted fires
        /// on every commit, including re-picking the current item.
        /// </summary>
        private void CommitSelection(int index) {
            SelectedIndex=index;
            SelectionChangeCommitted?.Invoke(this,EventArgs.Empty);
        }
        protected override void OnClick(EventArgs eventArgs) { base.OnClick(eventArgs); this.ToggleDropDown(); }
        /// <summary>
        /// Without this, Up and Down would be taken for focus navigation and never reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { switch(keyData&Keys.KeyCode) { case Keys.Up:case Keys.Down:return true; } return base.IsInputKey(keyData); }
        protected override void OnKeyDown(KeyEventArgs eventArgs) {
            // Alt+Down is tested first, so it opens the popup instead of stepping. Plain Down from
            // -1 moves to 0, while Up from -1 or 0 does nothing.
            if(eventArgs.KeyCode==Keys.Space||eventArgs.KeyCode==Keys.Return||eventArgs.KeyCode==Keys.F4||(eventArgs.Alt&&eventArgs.KeyCode==Keys.Down)) { this.ToggleDropDown(); eventArgs.Handled=true; }
            else if(eventArgs.KeyCode==Keys.Down&&this.selectedIndex<this.items.Count-1) { this.CommitSelection(this.selectedIndex+1); eventArgs.Handled=true; }
            else if(eventArgs.KeyCode==Keys.Up&&this.selectedIndex>0) { this.CommitSelection(this.selectedIndex-1); eventArgs.Handled=true; }
            base.OnKeyDown(eventArgs);
        }
        protected override void OnPaintBackground(PaintEventArgs eventArgs) { eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this)); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            // Font size over 9.5, floored at 0.75: a 19 pt font gives 2, and a 7 pt font gives
            // 0.737, which is raised to 0.75.
            var scale=this.GetScale();
            var inset=ScaleValue(1f,scale);
            // At scale 1 and width 200, the frame spans x 1 to 198, leaving room for the pen on
            // the right and bottom.
            var frame=new Rectangle(inset,inset,Math.Max(1,Width-ScaleValue(3f,scale)),Math.Max(1,Height-ScaleValue(3f,scale)));
            using(var path=CreateFramePath(frame,ScaleValue(8f,scale),this.droppedDown)) {
                using(var br=new SolidBrush(Enabled? BackColor:UiTheme.ColorSand))
                using(var pen=new Pen(Focused||this.droppedDown? UiTheme.ColorAccent:UiTheme.ColorTaupe)) {
                    e.Graphics.FillPath(br,path);
                    e.Graphics.DrawPath(pen,path);
                }
            }
            var textLeft=ScaleValue(14f,scale);
            if(SelectedItem is LanguageOption option) {
                int flagWidth=ScaleValue(24f,scale),flagHeight=ScaleValue(16f,scale);
                FlagImages.DrawFlag(e.Graphics,new Rectangle(ScaleValue(14f,scale),Math.Max(2,(Height-flagHeight)/2),flagWidth,flagHeight),option.Code);
                textLeft=ScaleValue(48f,scale);
            }
            // 40 scaled pixels are reserved on the right for the chevron.
            var textBounds=new Rectangle(textLeft,1,Math.Max(1,Width-textLeft-ScaleValue(40f,scale)),Math.Max(1,Height-2));
            TextRenderer.DrawText(e.Graphics,SelectedItem==null? string.Empty:SelectedItem.ToString(),Font,textBounds,Enabled? ForeColor:UiTheme.ColorSubtleInk,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter);
            var arrow=new Point(Width-22,Height/2);
            // Replaces the X from the previous line with the scaled offset. Y stays at the
            // vertical middle.
            arrow.X=Width-ScaleValue(22f,scale);
            using(var pen=new Pen(Enabled? UiTheme.ColorSubtleInk:UiTheme.ColorTaupe,Math.Max(2f,2f*scale))) {
                pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;
                // With direction 1 the middle point sits lower, so the chevron points down. When
                // open it flips and points up.
                var direction=this.droppedDown? -1:1;
                e.Graphics.DrawLine(pen,arrow.X-ScaleValue(4f,scale),arrow.Y-direction*ScaleValue(2f,scale),arrow.X,arrow.Y+direction*ScaleValue(2f,scale));
                e.Graphics.DrawLine(pen,arrow.X,arrow.Y+direction*ScaleValue(2f,scale),arrow.X+ScaleValue(4f,scale),arrow.Y-direction*ScaleValue(2f,scale));
            }
        }
        private float GetScale() { return Math.Max(0.75f,Font.Size/9.5f); }
        /// <summary>
        /// Never below 1: 1f at scale 0.75 rounds to 1, and 3f gives 2.25, which becomes 2.
        /// </summary>
        private static int ScaleValue(float value,float scale) { return Math.Max(1,(int)Math.Round(value*scale)); }
        /// <summary>
        /// Focus changes the frame pen between accent and taupe, so a repaint is needed.
        /// </summary>
        protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); Invalidate(); }
        protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); Invalidate(); }
        /// <summary>
        /// Either closes the popup that is open or builds a new one. State is cleared only by the
        /// popup's Closed handler.
        /// </summary>
        private void ToggleDropDown() {
            if(!Enabled) return;
            if(this.dropDown!=null) { this.dropDown.Close(); return; }
            // A toggle within 250 ms of a close is ignored, such as the click that dismissed the
            // popup. If it closed at tick 1000, a toggle at 1100 gives 100 and nothing happens.
            if(this.hasClosed&&unchecked((uint)(Environment.TickCount-this.lastClosedTick))<ReopenDelayMs) return;
            // Raised before the empty check, so handlers can fill Items just in time. If Items is
            // still empty, or the control was disposed, no popup appears.
            DropDown?.Invoke(this,EventArgs.Empty);
            if(this.items.Count==0||IsDisposed) return;
            var scale=this.GetScale();
            var inset=ScaleValue(1f,scale);
            // At scale 1 and width 200 this is 198, so the popup matches the frame's right edge.
            var popupWidth=Math.Max(1,Width-ScaleValue(3f,scale)+inset);
            var itemHeight=Math.Max(ScaleValue(36f,scale),Height-ScaleValue(4f,scale));
            // Shows at most 8 rows and caps the height at 320. Rows of 36 give 290, and rows of 54
            // at scale 1.5 would give 434, which is cut to 320, so the list scrolls.
            var popupHeight=Math.Min(itemHeight*Math.Min(8,this.items.Count)+2,320);
            var listBox=new OwnerDrawListBox();
            listBox.Font=Font;
            listBox.ItemHeight=itemHeight;
            // 4 narrower and 2 shorter to fit inside ItemDropDown's padding of 2 left, 2 right and
            // 2 bottom.
            listBox.Size=new Size(Math.Max(1,popupWidth-4),Math.Max(1,popupHeight-2));
            foreach(var item in this.items)
                listBox.Items.Add(item);
            // CurrentIndex marks the committed item with a tint and a check, and SelectedIndex is
            // the hover highlight that follows the mouse.
            listBox.CurrentIndex=this.selectedIndex;
            listBox.SelectedIndex=this.selectedIndex;
            var dropDownPanel=new ItemDropDown();
            dropDownPanel.Size=new Size(popupWidth,popupHeight);
            var host=new ToolStripControlHost(listBox);
            host.AutoSize=false;
            host.Padding=Padding.Empty;
            host.Margin=Padding.Empty;
            host.Size=listBox.Size;
            dropDownPanel.Items.Add(host);
            // Set before Show, so a paint or a toggle during opening sees the popup as open.
            this.dropDown=dropDownPanel;
            this.droppedDown=true;
            Invalidate();
            // Commits whatever row the hover last selected. The popup is closed before the
            // selection changes.
            listBox.MouseClick+=(sender,args)=>{ if(listBox.SelectedIndex>=0) { dropDownPanel.Close(); this.CommitSelection(listBox.SelectedIndex); } };
            listBox.KeyDown+=(sender,args)=>{
                if(args.KeyCode==Keys.Return&&listBox.SelectedIndex>=0) { dropDownPanel.Close(); this.CommitSelection(listBox.SelectedIndex); args.Handled=true; }
                else if(args.KeyCode==Keys.Escape) { dropDownPanel.Close(); args.Handled=true; }
            };
            dropDownPanel.Closed+=(sender,args)=> {
                this.lastClosedTick=Environment.TickCount; this.hasClosed=true; this.dropDown=null; this.droppedDown=false; Invalidate();
                // Disposal is posted for later rather than done inside the popup's own Closed
                // event.
                this.BeginInvoke((MethodInvoker)dropDownPanel.Dispose);
            };
            // Placed at the frame's left edge, just under its bottom, where the open frame path
            // has no bottom line.
            dropDownPanel.Show(this,new Point(inset,Height-inset));
            // Posted so focus moves to the list after Show finishes, letting Return and Escape
            // reach its KeyDown handler.
            this.BeginInvoke((MethodInvoker)(()=>listBox.Focus()));
        }
        /// <summary>
        /// When open, the path runs from bottom-left up, across the top with two arcs, and down to
        /// bottom-right, with no bottom edge and no close. The arc diameter is twice the radius,
        /// limited to between 2 and the shorter side: radius 8 on a 197 by 37 frame gives 16.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateFramePath(Rectangle bounds,int radius,bool open) {
            if(!open) return UiTheme.CreateRoundedPath(bounds,radius);
            var s=Math.Max(2,Math.Min(radius*2,Math.Min(bounds.Width,bounds.Height)));
            var p=new System.Drawing.Drawing2D.GraphicsPath();
            p.StartFigure();
            p.AddLine(bounds.Left,bounds.Bottom,bounds.Left,bounds.Top+s/2);
            p.AddArc(bounds.Left,bounds.Top,s,s,180f,90f);
            p.AddLine(bounds.Left+s/2,bounds.Top,bounds.Right-s/2,bounds.Top);
            p.AddArc(bounds.Right-s,bounds.Top,s,s,270f,90f);
            p.AddLine(bounds.Right,bounds.Top+s/2,bounds.Right,bounds.Bottom);
            return p;
        }
        private const int ReopenDelayMs = 250;
        private readonly List<object> items=new List<object>();
        private ToolStripDropDown dropDown;
        private int selectedIndex=-1;
        private bool droppedDown;
        /// <summary>
        /// Only consulted once a popup has closed, so the first open is never held back by the
        /// reopen delay. Subtracting from Environment.TickCount stays correct across wraparound,
        /// because int subtraction wraps too.
        /// </summary>
        private int lastClosedTick;
        private bool hasClosed;
    }
    /// <summary>
    /// The popup shell. Its window region is reshaped on every resize so it keeps square top
    /// corners and rounded bottom corners.
    /// </summary>
    internal sealed class ItemDropDown:ToolStripDropDown {
        public ItemDropDown() {
            this.AutoSize=false;
            this.Padding=new Padding(2,0,2,2);
            this.Margin=Padding.Empty;
            this.BackColor=UiTheme.ColorPaper;
            DropShadowEnabled=true;
            this.Renderer=new DropDownRenderer();
        }
        protected override void OnSizeChanged(EventArgs eventArgs) {
            base.OnSizeChanged(eventArgs);
            // The old region is kept and disposed only after the new one is assigned.
            var r=Region;
            using(var p=CreateRoundedPath(new Rectangle(0,0,Math.Max(1,Width),Math.Max(1,Height)),Math.Max(5,5))) Region=new Region(p);
            (r)?.Dispose();
        }
        /// <summary>
        /// The mirror of the open frame path: a square top and arcs at the bottom corners, closed
        /// into a figure. The diameter follows the same clamp, so radius 5 gives 10 unless a side
        /// is shorter.
        /// </summary>
        internal static System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(Rectangle bounds,int radius) {
            var s=Math.Max(2,Math.Min(radius*2,Math.Min(bounds.Width,bounds.Height)));
            var p=new System.Drawing.Drawing2D.GraphicsPath();
            p.StartFigure();
            p.AddLine(bounds.Left,bounds.Top,bounds.Right,bounds.Top);
            p.AddLine(bounds.Right,bounds.Top,bounds.Right,bounds.Bottom-s/2);
            p.AddArc(bounds.Right-s,bounds.Bottom-s,s,s,0f,90f);
            p.AddLine(bounds.Right-s/2,bounds.Bottom,bounds.Left+s/2,bounds.Bottom);
            p.AddArc(bounds.Left,bounds.Bottom-s,s,s,90f,90f);
            p.AddLine(bounds.Left,bounds.Bottom-s/2,bounds.Left,bounds.Top);
            p.CloseFigure();
            return p;
        }
    }
    /// <summary>
    /// Fills the popup with the paper color and draws a 1-pixel accent border inset by 1, in the
    /// same rounded-bottom shape.
    /// </summary>
    internal sealed class DropDownRenderer:ToolStripRenderer {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs) { eventArgs.Graphics.Clear(UiTheme.ColorPaper); }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs) {
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            var r=new Rectangle(1,1,Math.Max(1,eventArgs.ToolStrip.Width-3),Math.Max(1,eventArgs.ToolStrip.Height-3));
            using(var p=ItemDropDown.CreateRoundedPath(r,Math.Max(5,5))) using(var pen=new Pen(UiTheme.ColorAccent,1f)) eventArgs.Graphics.DrawPath(pen,p);
        }
    }
    /// <summary>
    /// Tracks two highlights: the OS selection, which follows the mouse, and CurrentIndex, the
    /// committed item drawn with a tint and a check mark.
    /// </summary>
    internal sealed class OwnerDrawListBox:ListBox {
        public int CurrentIndex {
            get { return this.currentIndex; } 
            set { if(this.currentIndex==value) return;
                this.currentIndex=value; Invalidate(); }
        }
        private int currentIndex=-1;
        public OwnerDrawListBox() {
            DrawMode=DrawMode.OwnerDrawFixed;
            BorderStyle=BorderStyle.None;
            IntegralHeight=false;
            BackColor=UiTheme.ColorPaper;
            ForeColor=UiTheme.ColorInk;
            SelectionMode=SelectionMode.One;
            TabStop=true;
        }
        protected override void OnSizeChanged(EventArgs eventArgs) {
            base.OnSizeChanged(eventArgs);
            // Skipped while the size is 1 or less, before the list has its real size.
            if(Width<=1||Height<=1) return;
            var r=Region;
            using(var p=ItemDropDown.CreateRoundedPath(new Rectangle(0,0,Width,Height),Math.Max(4,4))) Region=new Region(p);
            (r)?.Dispose();
        }
        protected override void OnMouseMove(MouseEventArgs eventArgs) {
            var i=IndexFromPoint(eventArgs.Location);
            // Hovering drives SelectedIndex, so a later click or Return uses the row under the
            // pointer.
            if(i>=0&&i!=SelectedIndex) SelectedIndex=i;
            base.OnMouseMove(eventArgs);
        }
        protected override void OnDrawItem(DrawItemEventArgs eventArgs) {
            // Guards against Index -1, which is passed when the list has no items.
            if(eventArgs.Index<0||eventArgs.Index>=Items.Count) return;
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            var selected=(eventArgs.State&DrawItemState.Selected)!=0;
            var current=eventArgs.Index==this.currentIndex;
            using(var background=new SolidBrush(UiTheme.ColorPaper)) eventArgs.Graphics.FillRectangle(background,eventArgs.Bounds);
            if(selected||current) {
                var r=new Rectangle(eventArgs.Bounds.Left+4,eventArgs.Bounds.Top+2,Math.Max(1,eventArgs.Bounds.Width-8),Math.Max(1,eventArgs.Bounds.Height-4));
                // When a row is both hovered and committed, the committed tint wins.
                using(var highlight=new SolidBrush(current? UiTheme.ColorAccentTint:UiTheme.ColorStone))
                using(var p=UiTheme.CreateRoundedPath(r,6)) eventArgs.Graphics.FillPath(highlight,p);
            }
            var o=Items[eventArgs.Index];
            var textLeft=eventArgs.Bounds.Left+14;
            if(o is LanguageOption option) {
                FlagImages.DrawFlag(eventArgs.Graphics,new Rectangle(eventArgs.Bounds.Left+12,eventArgs.Bounds.Top+Math.Max(2,(eventArgs.Bounds.Height-16)/2),24,16),option.Code);
                textLeft=eventArgs.Bounds.Left+43;
            }
            // 30 pixels on the right stay clear for the check mark, whose center is at Right-20.
            var textBounds=new Rectangle(textLeft,eventArgs.Bounds.Top,Math.Max(1,eventArgs.Bounds.Right-textLeft-30),eventArgs.Bounds.Height);
            TextRenderer.DrawText(eventArgs.Graphics,o==null? string.Empty:o.ToString(),Font,textBounds,current? UiTheme.ColorAccentAlt:UiTheme.ColorInk,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
            if(current) DrawCheckMark(eventArgs.Graphics,new Point(eventArgs.Bounds.Right-20,eventArgs.Bounds.Top+eventArgs.Bounds.Height/2));
        }
        private static void DrawCheckMark(Graphics graphics,Point p) {
            using(var pen=new Pen(UiTheme.ColorAccentAlt,2f)) {
                pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin=System.Drawing.Drawing2D.LineJoin.Round;
                // A short stroke down-right, then a long stroke up-right, around point p.
                graphics.DrawLines(pen,new Point[] { new Point(p.X-5,p.Y), new Point(p.X-1,p.Y+4), new Point(p.X+6,p.Y-4) });
            }
        }
    }
}
