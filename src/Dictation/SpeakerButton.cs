using System;
using App;

namespace Dictation{
internal sealed class SpeakerButton:System.Windows.Forms.Control
{
 private bool hovered;
 public SpeakerButton()
 {
  // OptimizedDoubleBuffer together with AllPaintingInWmPaint avoids flicker when hovering repaints
  // the control. ResizeRedraw is needed because every size here depends on Height.
  SetStyle(System.Windows.Forms.ControlStyles.UserPaint|System.Windows.Forms.ControlStyles.ResizeRedraw|System.Windows.Forms.ControlStyles.SupportsTransparentBackColor|System.Windows.Forms.ControlStyles.AllPaintingInWmPaint|System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,true);
  Cursor=System.Windows.Forms.Cursors.Hand;
  ForeColor=UiTheme.ColorInk;
  BackColor=System.Drawing.Color.Transparent;
  Font=new System.Drawing.Font(Strings.StringTable.GetString86(),10.5f,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point);
  AccessibleRole=System.Windows.Forms.AccessibleRole.PushButton;
 }
 protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
 {
  base.OnPaint(e);
  UiTheme.ApplyHighQualityRendering(e.Graphics);
  // Sizes are designed for a height of 58 px and scale with the control's height, but never below
  // 0.75 so the icons stay legible on small buttons.
  float scale=Math.Max(0.75f,this.Height/58f);int inset=ScaleValue(1,scale);
  var bounds=new System.Drawing.Rectangle(inset,inset,Math.Max(1,this.Width-ScaleValue(3,scale)),Math.Max(1,this.Height-ScaleValue(3,scale)));
  System.Drawing.Color fill=hovered?UiTheme.ColorStone:UiTheme.ColorPaper;
  System.Drawing.Color border=hovered?UiTheme.ColorTaupe:UiTheme.ColorBorderBeige;
  using(var path=UiTheme.CreateRoundedPath(bounds,ScaleValue(8,scale)))using(var brush=new System.Drawing.SolidBrush(fill))using(var pen=new System.Drawing.Pen(border,1))
  {
   e.Graphics.FillPath(brush,path);
   e.Graphics.DrawPath(pen,path);
  }
  DrawMicrophone(e.Graphics,new System.Drawing.Point(ScaleValue(20,scale),this.Height/2),scale);
  DrawChevron(e.Graphics,new System.Drawing.Point(this.Width-ScaleValue(21,scale),this.Height/2),scale);
  var textBounds=new System.Drawing.Rectangle(ScaleValue(44,scale),inset,Math.Max(1,this.Width-ScaleValue(82,scale)),this.Height-ScaleValue(2,scale));
  System.Windows.Forms.TextRenderer.DrawText(e.Graphics,this.Text,this.Font,textBounds,this.ForeColor,System.Windows.Forms.TextFormatFlags.EndEllipsis|System.Windows.Forms.TextFormatFlags.NoPrefix|System.Windows.Forms.TextFormatFlags.SingleLine|System.Windows.Forms.TextFormatFlags.VerticalCenter|System.Windows.Forms.TextFormatFlags.NoPadding);
 }
 protected override void OnMouseEnter(System.EventArgs e)
 {
  base.OnMouseEnter(e);
  hovered=true;
  this.Invalidate();
 }
 protected override void OnMouseLeave(System.EventArgs e)
 {
  base.OnMouseLeave(e);
  hovered=false;
  this.Invalidate();
 }
 protected override void OnTextChanged(System.EventArgs e)
 {
  base.OnTextChanged(e);
  this.Invalidate();
 }
 private static void DrawMicrophone(System.Drawing.Graphics graphics,System.Drawing.Point center,float scale)
 {
using(var pen=new System.Drawing.Pen(UiTheme.ColorAccent,Math.Max(1.7f,1.7f*scale)))
  {
  pen.StartCap=System.Drawing.Drawing2D.LineCap.Round;
  pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;
  var capsule=new System.Drawing.Rectangle(center.X-ScaleValue(3,scale),center.Y-ScaleValue(7,scale),ScaleValue(6,scale),ScaleValue(10,scale));
  graphics.DrawArc(pen,capsule,180f,180f);
  graphics.DrawLine(pen,capsule.Left,center.Y-ScaleValue(2,scale),capsule.Left,center.Y);
  graphics.DrawLine(pen,capsule.Right,center.Y-ScaleValue(2,scale),capsule.Right,center.Y);
  graphics.DrawArc(pen,center.X-ScaleValue(6,scale),center.Y-ScaleValue(3,scale),ScaleValue(12,scale),ScaleValue(10,scale),0,180);
  graphics.DrawLine(pen,center.X,center.Y+ScaleValue(6,scale),center.X,center.Y+ScaleValue(8,scale));
 }
  }
 private static void DrawChevron(System.Drawing.Graphics graphics,System.Drawing.Point center,float scale)
 {
  using(var pen=new System.Drawing.Pen(UiTheme.ColorSubtleInk,Math.Max(1.6f,1.6f*scale)))
{
  pen.StartCap=System.Drawing.Drawing2D.LineCap.Round;pen.EndCap=System.Drawing.Drawing2D.LineCap.Round;
  graphics.DrawLine(pen,center.X-ScaleValue(3,scale),center.Y-ScaleValue(1,scale),center.X,center.Y+ScaleValue(2,scale));
  graphics.DrawLine(pen,center.X,center.Y+ScaleValue(2,scale),center.X+ScaleValue(3,scale),center.Y-ScaleValue(1,scale));}
 }
 /// <summary>
 /// Rounds a scaled size to whole pixels with a minimum of 1, so no stroke or inset collapses to
 /// zero.
 /// </summary>
 private static int ScaleValue(float value,float scale){return Math.Max(1,(int)Math.Round((double)(value*scale)));}
}
 internal sealed class AudioLevelMeter{
  private readonly object sync=new object();
  private double level;
  private int lastTick;
  public void Feed(byte[]buffer,int tick)
{
   // The RMS is scaled by 14 and clamped to 1. Example: an RMS of 0.05 gives a level of 0.7, and
   // anything above about 0.0714 reads as full.
   double rms=VoiceActivityDetector.ComputeRms(buffer,buffer==null?0:buffer.Length);lock(sync){level=Math.Min(1d,rms*14d);lastTick=tick;}}
  public double GetLevel(int tick)
 {
  double result;
  // The unsigned difference keeps working when the tick counter wraps around. A reading older than
  // 300 ticks, or from a tick in the future, counts as silence.
  lock(sync){ result=(uint)(tick-lastTick)>300u?0d:level; }
  return result;
 }
 public void Reset(){lock(sync){level=0d;}}
}}
