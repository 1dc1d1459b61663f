/*
 * A custom Avalonia control that draws an entity-relationship diagram: a box for each table that
 * has an entry in Positions, and blue curves from foreign-key column rows to the referenced
 * table's header. Positions is shared state that AutoLayout fills and pointer dragging updates.
 * Resize turns those positions into Width and Height. Rendering and hit-testing work in unscaled
 * diagram coordinates, with Zoom applied as a scale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using EasyDB.Core.Model;

namespace EasyDB.App.Controls;

public sealed class ErDiagram:Control{
 /// <summary>
 /// Set only while a header drag is in progress; both points are in unzoomed diagram coordinates.
 /// </summary>
 TableRef?_dragged;Point _pointerStart,_boxStart;
 public IReadOnlyList<ErTable>Tables{get;set;}=Array.Empty<ErTable>();
 public Dictionary<TableRef,Point>Positions{get;}=new();
 public double Zoom{get;set;}=1;
 const double BoxWidth=250,HeaderHeight=32,RowHeight=20;
 public ErDiagram(){
  ClipToBounds=false;
  // Only the header strip is a drag handle, and LastOrDefault prefers later tables, which Render
  // paints on top.
  PointerPressed+=(_,e)=>{var p=e.GetPosition(this)/Zoom;var hit=Tables.LastOrDefault(t=>Positions.TryGetValue(t.Table,out var c)&&new Rect(c,new Size(BoxWidth,HeaderHeight)).Contains(p));if(hit==null)return;_dragged=hit.Table;_pointerStart=p;_boxStart=Positions[hit.Table];e.Pointer.Capture(this);e.Handled=true;};
  // Adds the pointer's unzoomed offset to the box's starting position, clamped to a 16 margin; a
  // box at x=100 dragged 120 left lands at 16.
  PointerMoved+=(_,e)=>{if(_dragged is not TableRef t)return;var p=_boxStart+(e.GetPosition(this)/Zoom-_pointerStart);Positions[t]=new Point(Math.Max(16,p.X),Math.Max(16,p.Y));Resize();InvalidateVisual();};
  PointerReleased+=(_,e)=>{_dragged=null;e.Pointer.Capture(null);};
  PointerCaptureLost+=(_,_)=>_dragged=null;
 }
 /// <summary>
 /// Uses a near-square grid (10 tables give 4 columns), filled round-robin with the most-referenced
 /// tables first; columns are 314 apart, a 250 box plus a 64 gap.
 /// </summary>
 public void AutoLayout(){Positions.Clear();var cols=Math.Max(1,(int)Math.Ceiling(Math.Sqrt(Tables.Count)));var y=new double[cols];Array.Fill(y,24);var i=0;foreach(var t in Tables.OrderByDescending(t=>Tables.Sum(o=>o.Keys.Count(k=>k.RefTable==t.Table))).ThenBy(t=>t.Table.Name)){var c=i++%cols;Positions[t.Table]=new(24+c*314,y[c]);y[c]+=BoxHeight(t)+44;}Resize();InvalidateVisual();}
 /// <summary>
 /// Sets a floor of 760×480 before zoom; a table with no position counts as 480.
 /// </summary>
 public void Resize(){Width=Math.Max(760,Positions.Values.Select(p=>p.X+BoxWidth+40).DefaultIfEmpty(760).Max())*Zoom;Height=Math.Max(480,Tables.Select(t=>Positions.TryGetValue(t.Table,out var p)?p.Y+BoxHeight(t)+40:480).DefaultIfEmpty(480).Max())*Zoom;}
 /// <summary>
 /// Shows at most 14 rows; 20 columns give 32+280+22=334, with the 22 leaving room for the overflow
 /// note.
 /// </summary>
 private static double BoxHeight(ErTable t)=>HeaderHeight+Math.Min(14,t.Columns.Count)*RowHeight+(t.Columns.Count>14?22:8);
 public override void Render(DrawingContext context){
  base.Render(context);var dark=ActualThemeVariant==ThemeVariant.Dark;
  IBrush box=dark?new SolidColorBrush(Color.Parse("#202020")):Brushes.White;
  var ink=dark?Brushes.White:Brushes.Black;
  IBrush head=dark?new SolidColorBrush(Color.Parse("#303030")):Brushes.WhiteSmoke;
  context.DrawRectangle(box,null,new Rect(Bounds.Size));
  var transform=context.PushTransform(Matrix.CreateScale(Zoom,Zoom));
  try{
  foreach(var table in Tables)foreach(var key in table.Keys)if(Positions.TryGetValue(table.Table,out var from)&&Positions.TryGetValue(key.RefTable,out var to)){
   // Anchors at the FK column's row, clamped to the last visible row (13); an unknown column falls
   // back to row 0.
   var source=new Point(from.X+(to.X>=from.X?BoxWidth:0),from.Y+HeaderHeight+Math.Min(13,Math.Max(0,table.Columns.ToList().FindIndex(c=>c.Name==key.Column)))*RowHeight+10);
   var target=new Point(to.X+(to.X>=from.X?0:BoxWidth),to.Y+16);
   // Horizontal handles of half the gap plus 30 bend the curve into an S-shape.
   var direction=to.X>=from.X?1:-1;var distance=Math.Abs(target.X-source.X)/2+30;
   var geometry=new StreamGeometry();using(var path=geometry.Open()){path.BeginFigure(source,false);path.CubicBezierTo(source+new Vector(distance*direction,0),target-new Vector(distance*direction,0),target,true);path.EndFigure(false);}
   context.DrawGeometry(null,new Pen(Brushes.DodgerBlue,1.5),geometry);context.DrawEllipse(Brushes.DodgerBlue,null,target,4,4);
  }
  // Boxes are drawn after all curves so that they cover the line ends.
  foreach(var table in Tables)if(Positions.TryGetValue(table.Table,out var at)){
   context.DrawRectangle(head,new Pen(dark?Brushes.Gray:Brushes.LightGray),new Rect(at,new Size(BoxWidth,BoxHeight(table))),5,5);
   context.DrawRectangle(dark?new SolidColorBrush(Color.Parse("#244768")):new SolidColorBrush(Color.Parse("#DFEDFA")),null,new Rect(at,new Size(BoxWidth,HeaderHeight)));
   Draw(table.Table.Name.Length>30?table.Table.Name[..30]+"…":table.Table.Name,at+new Vector(10,7),13,true);
   for(int i=0;i<Math.Min(14,table.Columns.Count);i++){var c=table.Columns[i];var label=(c.PkPosition.HasValue?"PK ":table.Keys.Any(k=>k.Column==c.Name)?"FK ":"")+c.Name;Draw(label.Length>23?label[..23]+"…":label,at+new Vector(10,HeaderHeight+i*RowHeight+2),12);Draw(c.Type.Length>13?c.Type[..13]+"…":c.Type,at+new Vector(156,HeaderHeight+i*RowHeight+3),10);}
   // 314 is the header plus 14 rows (312), plus 2.
   if(table.Columns.Count>14)Draw($"{table.Columns.Count-14} more columns",at+new Vector(10,314),10);
  }
  }finally{
  // Pops the zoom scale even if drawing throws.
  transform.Dispose();
  }
  void Draw(string s,Point p,double size=12,bool bold=false)=>context.DrawText(new FormattedText(s,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(FontFamily.Default,FontStyle.Normal,bold?FontWeight.SemiBold:FontWeight.Normal),size,ink),p);
 }
}
