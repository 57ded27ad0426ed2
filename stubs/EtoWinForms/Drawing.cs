// Stand-in Eto platform on System.Windows.Forms (Mono): bitmaps, icons and fonts on System.Drawing, only what AWI uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using swf = System.Windows.Forms;
using sd = System.Drawing;

namespace Eto.WinForms
{
    public class BitmapH : WidgetHandler<sd.Image, Bitmap>, Bitmap.IHandler
    {
        public static sd.Image Load(Stream s)
        {
            var m = new MemoryStream();
            s.CopyTo(m);
            using (var b = new sd.Bitmap(m)) return new sd.Bitmap(b);
        }

        public void Create(string f) { using (var s = File.OpenRead(f)) Create(s); }
        public void Create(Stream s) => Control = Load(s);
        /// <summary>
        /// The pixel format is ignored in this stub, while Eto creates the bitmap in the requested
        /// format.
        /// </summary>
        public void Create(int w, int h, PixelFormat f) => Control = new sd.Bitmap(w, h);
        public void Create(int w, int h, Graphics g) => Control = new sd.Bitmap(w, h);
        public void Create(Image i, int w, int h, ImageInterpolation q) => Control = new sd.Bitmap(X.I(i), w, h);
        /// <summary>
        /// Save throws in this stub, unlike Eto, which encodes the bitmap in the chosen format.
        /// </summary>
        public void Save(Stream s, ImageFormat f) => throw new NotImplementedException();
        public void Save(string f, ImageFormat t) => throw new NotImplementedException();
        public Bitmap Clone(Rectangle? r) => throw new NotImplementedException();
        public Color GetPixel(int x, int y) => throw new NotImplementedException();
        public BitmapData Lock() => throw new NotImplementedException();
        public void Unlock(BitmapData d) => throw new NotImplementedException();
        public Size Size => X.S(Control.Size);
    }

    // Shows as a bitmap; an .ico stream also gives the window icon, other image streams are taken as one frame.
    public class IconH : WidgetHandler<sd.Image, Icon>, Icon.IHandler
    {
        public sd.Icon Ico;

        public void Create(Stream s)
        {
            var m = new MemoryStream();
            s.CopyTo(m);
            try { m.Position = 0; Ico = new sd.Icon(m); Control = Ico.ToBitmap(); }
            catch (Exception) { m.Position = 0; Ico = null; Control = BitmapH.Load(m); }
        }

        public void Create(string f) { using (var s = File.OpenRead(f)) Create(s); }
        public void Create(IEnumerable<IconFrame> f) => Control = X.I(f.First().Bitmap);
        public IEnumerable<IconFrame> Frames => new[] { IconFrame.FromControlObject(1, Control) };
        public Size Size => X.S(Control.Size);
    }

    public class IconFrameH : IconFrame.IHandler
    {
        public object Create(IconFrame f, Stream s) => BitmapH.Load(s);
        public object Create(IconFrame f, Func<Stream> s) { using (var t = s()) return BitmapH.Load(t); }
        public object Create(IconFrame f, Bitmap b) => b.ControlObject;
        public Bitmap GetBitmap(IconFrame f) => new Bitmap(new BitmapH { Control = (sd.Image)f.ControlObject });
        public Size GetPixelSize(IconFrame f) => X.S(((sd.Image)f.ControlObject).Size);
    }

    public class FontH : WidgetHandler<sd.Font, Font>, Font.IHandler
    {
        static sd.FontStyle St(int style, FontDecoration d) => (sd.FontStyle)(style | (int)d << 2);
        public void Create(FontFamily f, float size, FontStyle s, FontDecoration d) => Control = new sd.Font(f.Name, size, St((int)s, d));
        /// <summary>
        /// Only SystemFont.Bold changes the result here, and every other system font becomes the
        /// default control font. Eto instead maps each to its own system font.
        /// </summary>
        public void Create(SystemFont f, float? size, FontDecoration d) =>
            Control = new sd.Font(swf.Control.DefaultFont.FontFamily, size ?? swf.Control.DefaultFont.SizeInPoints, St(f == SystemFont.Bold ? 1 : 0, d));
        public void Create(FontTypeface t, float size, FontDecoration d) => throw new NotImplementedException();
        public SizeF MeasureString(string t) { var s = swf.TextRenderer.MeasureText(t, Control); return new SizeF(s.Width, s.Height); }
        /// <summary>
        /// XHeight, Ascent, Descent, Leading, Baseline and the underline metrics throw in this
        /// stub, while Eto returns the font's measured values.
        /// </summary>
        public float XHeight => throw new NotImplementedException();
        public float Ascent => throw new NotImplementedException();
        public float Descent => throw new NotImplementedException();
        public float LineHeight => Control.GetHeight();
        public float Leading => throw new NotImplementedException();
        public float Baseline => throw new NotImplementedException();
        public float UnderlinePosition => throw new NotImplementedException();
        public float UnderlineThickness => throw new NotImplementedException();
        public float Size => Control.SizeInPoints;
        public string FamilyName => Control.Name;
        public FontStyle FontStyle => (FontStyle)((int)Control.Style & 3);
        public FontDecoration FontDecoration => (FontDecoration)((int)Control.Style >> 2);
        public FontFamily Family => new FontFamily(Control.Name);
        public FontTypeface Typeface => throw new NotImplementedException();
    }

    public class FamilyH : WidgetHandler<FontFamily>, FontFamily.IHandler
    {
        public string Name { get; set; }
        public string LocalizedName => Name;
        public IEnumerable<FontTypeface> Typefaces => new FontTypeface[0];
        public void Create(string n) => Name = n;
        public void CreateFromFiles(IEnumerable<string> f) => throw new NotImplementedException();
        public void CreateFromStreams(IEnumerable<Stream> s) => throw new NotImplementedException();
    }
}
