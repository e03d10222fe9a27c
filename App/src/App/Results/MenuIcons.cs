/*
 * Builds the 24x24 bitmaps used as menu icons, either drawn in code or loaded from a resource set.
 * A small set of names, plus any name with a given prefix, is drawn with GDI+ using one
 * antialiased dark pen with round caps. Prefixed names get a coloured tag shape with a short white
 * label, both picked from the rest of the name. One other name gets a separate drawing. Any other
 * name is looked up in the resource set and copied, so every returned bitmap belongs to the
 * caller.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using App.Strings;

namespace App.Results {
static class MenuIcons {
 static readonly System.Resources.ResourceManager images =
  new System.Resources.ResourceManager(StringTable.StringAt214(),
   typeof(MenuIcons).Assembly);
 internal static Bitmap GetMenuIcon(string name) { if (name.StartsWith(StringTable.StringAt203()) || name == StringTable.StringAt136() ||
   name == StringTable.StringAt137() || name == StringTable.StringAt138() || name == StringTable.StringAt135()) {
        var item = new Bitmap(24,24);
        using (Graphics g=Graphics.FromImage(item))
        using(var stroke=new Pen(Color.FromArgb(49,65,83),1.8F)) {
         g.SmoothingMode=SmoothingMode.AntiAlias;
         stroke.StartCap=stroke.EndCap=LineCap.Round;
         if(name.StartsWith(StringTable.StringAt203())){
          // The part after the first four characters chooses both the fill colour and the label
          // text.
          string table=name.Substring(4);
          using(SolidBrush fill=new SolidBrush(
           table==StringTable.StringAt204()?Color.SlateBlue:
           table==StringTable.StringAt205()?Color.DarkOrange:
           table.StartsWith(StringTable.StringAt206())?Color.Teal:
           Color.SteelBlue))
           g.FillPolygon(fill,new[]{new Point(2,6),new Point(15,6),new Point(22,12),
            new Point(15,18),new Point(2,18)});
          // The suffix tests run in order, so when a name matches more than one, the first
          // matching suffix wins.
          string label=table.EndsWith(StringTable.StringAt207())?StringTable.StringAt212():
           table.EndsWith(StringTable.StringAt208())?StringTable.StringAt211():
           table==StringTable.StringAt205()?StringTable.StringAt210():StringTable.StringAt209();
          using(Font tag=new Font(StringTable.StringAt121(),8F,FontStyle.Bold))
           g.DrawString(label,tag,Brushes.White,4,5);
         } else if(name==StringTable.StringAt138()){g.DrawRectangle(stroke,2,4,20,15);
          using(SolidBrush fill=new SolidBrush(Color.Teal))
           g.FillPolygon(fill,new[]{new Point(9,7),new Point(16,12),new Point(9,16)});
         } else if(name==StringTable.StringAt135()){g.DrawLine(stroke,4,6,20,6);
          g.DrawLine(stroke,9,3,15,3);g.DrawRectangle(stroke,6,8,12,13);
          g.DrawLine(stroke,10,10,10,18);g.DrawLine(stroke,14,10,14,18);
         } else { g.DrawArc(stroke,4,4,16,16,40,285);
          g.DrawLines(stroke,new[]{new Point(19,3),new Point(20,9),new Point(14,8)});
          if(name==StringTable.StringAt137())g.DrawLine(stroke,9,12,15,12); } }
        return item; } if (name == StringTable.StringAt213()) {
        var item = new Bitmap(24,24);
        using (Graphics g=Graphics.FromImage(item))
        using(var stroke=new Pen(Color.FromArgb(31,31,31),1.8F)) {
         g.SmoothingMode=SmoothingMode.AntiAlias;
         stroke.StartCap=stroke.EndCap=LineCap.Round;
         g.DrawRectangle(stroke,3,3,15,18);
         // The loop runs for y = 7, 11 and 15, so three rows of a short mark and a longer line are
         // drawn.
         for(int y=7;y<=15;y+=4){g.DrawLine(stroke,6,y,7,y);g.DrawLine(stroke,10,y,15,y);}
         // The white disc is filled before the circle is outlined, so it hides the rectangle's
         // lines beneath the circle.
         using(SolidBrush plate=new SolidBrush(Color.White)) g.FillEllipse(plate,13,13,10,10);
         g.DrawEllipse(stroke,13,13,9,9);
         g.DrawLine(stroke,17.5F,15.2F,17.5F,18.0F);
         g.DrawLine(stroke,17.5F,18.0F,20.0F,19.5F);
        }
        // A missing resource, or one that is not a Bitmap, gives null.
        return item; } var value = images.GetObject(name) as Bitmap;
  // A copy is returned so the caller can dispose it without touching the object held by the
  // resource manager.
  return value == null ? null : new Bitmap(value); }
}
}
