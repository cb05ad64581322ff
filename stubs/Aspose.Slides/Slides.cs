// Stand-in for Aspose.Slides, which can't be used here: only the legacy API members that the PowerPoint
// generator calls, over an in-memory model of slides, shapes, text, tables, pictures and notes. Decks are
// loaded from and saved as PPTX through DocumentFormat.OpenXml; GetThumbnail draws a slide's text, tables and
// pictures with System.Drawing on white (a plain renderer). The licence is always refused.
// Geometry is in the legacy master units, 576 per inch (1587.5 EMU); font heights are in points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Aspose.Slides
{
    public class License
    {
        public void SetLicense(string path)
        {
            // Every call throws, whatever the path, and the file is never opened. Aspose's
            // License.SetLicense instead loads the named licence file and applies it, and throws
            // only when the file cannot be found or is not a valid licence.
            throw new InvalidOperationException("The Aspose.Slides stand-in has no licence; " + path + " is not read.");
        }
    }

    public class DocumentProperties
    {
        public string Title { get; set; }
    }

    public enum FillType { NoFill, Solid, Gradient, Pattern, Picture }
    public enum GradientColorType { OneColor, TwoColors, Preset }
    public enum GradientPreset { None }
    public enum GradientStyle { Horizontal, Vertical }
    public enum PatternStyle { None }

    /// <summary>A fill; only NoFill and Solid (ForeColor) reach the file and the thumbnail, the rest is carried along.</summary>
    public class FillFormat
    {
        public FillType Type { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public GradientColorType GradientColorType { get; set; }
        public float GradientDegree { get; set; }
        public int GradientFillAngle { get; set; }
        public int GradientFillFocus { get; set; }
        public GradientPreset GradientPreset { get; set; }
        public GradientStyle GradientStyle { get; set; }
        public PatternStyle PatternStyle { get; set; }
        public int PictureId { get; set; }
        public bool RotateWithShape { get; set; }
        public Color[] GradientStops { get; set; }

        internal FillFormat Clone()
        {
            return (FillFormat)MemberwiseClone();
        }
    }

    public class Portion
    {
        public Portion()
        {
            Text = "";
            FontHeight = 18;
            FontColor = Color.Black;
        }

        public string Text { get; set; }
        /// <summary>Index into the deck's font list.</summary>
        public int FontIndex { get; set; }
        public int FontHeight { get; set; }
        public bool FontBold { get; set; }
        public bool FontItalic { get; set; }
        public bool FontUnderline { get; set; }
        public Color FontColor { get; set; }

        internal Portion Clone(string text)
        {
            var copy = (Portion)MemberwiseClone();
            copy.Text = text;
            return copy;
        }
    }

    public class PortionCollection : IEnumerable
    {
        internal readonly List<Portion> Items = new List<Portion>();
        public int Count { get { return Items.Count; } }
        public Portion this[int index] { get { return Items[index]; } }
        public void Add(Portion portion) { Items.Add(portion); }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class Paragraph
    {
        public Paragraph()
        {
            Portions = new PortionCollection();
        }

        public PortionCollection Portions { get; private set; }
        public bool HasBullet { get; set; }
        internal string Text { get { return string.Concat(Portions.Items.Select(p => p.Text)); } }

        internal Paragraph Clone()
        {
            var copy = new Paragraph { HasBullet = HasBullet };
            copy.Portions.Items.AddRange(Portions.Items.Select(p => p.Clone(p.Text)));
            return copy;
        }
    }

    public class ParagraphCollection : IEnumerable
    {
        internal readonly List<Paragraph> Items = new List<Paragraph>();
        public int Count { get { return Items.Count; } }
        public Paragraph this[int index] { get { return Items[index]; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class TextFrame
    {
        public TextFrame()
        {
            Paragraphs = new ParagraphCollection();
            FillFormat = new FillFormat();
        }

        public ParagraphCollection Paragraphs { get; private set; }
        /// <summary>For a table cell, the cell's fill.</summary>
        public FillFormat FillFormat { get; internal set; }

        /// <summary>
        /// The paragraphs joined by "\r". Setting it makes one paragraph per line, each with one portion in the
        /// formatting of the first portion that stood at that paragraph's place.
        /// </summary>
        public string Text
        {
            get { return string.Join("\r", Paragraphs.Items.Select(p => p.Text)); }
            set
            {
                var old = Paragraphs.Items.ToList();
                string[] lines = (value ?? "").Replace("\r\n", "\n").Split('\r', '\n');
                Paragraphs.Items.Clear();
                for (int i = 0; i < lines.Length; i++)
                {
                    var paragraph = new Paragraph { HasBullet = i < old.Count && old[i].HasBullet };
                    Paragraph model = i < old.Count ? old[i] : old.LastOrDefault();
                    paragraph.Portions.Add(((model == null ? null : model.Portions.Items.FirstOrDefault()) ?? new Portion()).Clone(lines[i]));
                    Paragraphs.Items.Add(paragraph);
                }
            }
        }

        internal TextFrame Clone()
        {
            var copy = new TextFrame { FillFormat = FillFormat.Clone() };
            copy.Paragraphs.Items.AddRange(Paragraphs.Items.Select(p => p.Clone()));
            return copy;
        }

        internal static TextFrame Of(string text)
        {
            var frame = new TextFrame();
            frame.Text = text;
            return frame;
        }
    }

    public class Shape
    {
        public TextFrame TextFrame { get; internal set; }
        public virtual int X { get; set; }
        public virtual int Y { get; set; }
        public virtual int Width { get; set; }
        public virtual int Height { get; set; }
        internal FillFormat Fill = new FillFormat();

        internal virtual Shape Clone(Presentation target)
        {
            var copy = (Shape)MemberwiseClone();
            copy.TextFrame = TextFrame == null ? null : TextFrame.Clone();
            copy.Fill = Fill.Clone();
            return copy;
        }
    }

    public class PictureFrame : Shape
    {
        internal Picture Picture;

        internal override Shape Clone(Presentation target)
        {
            var copy = (PictureFrame)base.Clone(target);
            target.Pictures.Add(Picture);
            return copy;
        }
    }

    public class Cell
    {
        public TextFrame TextFrame { get; internal set; }
    }

    /// <summary>
    /// A table; GetCell takes the column first. A row is as high as its set height or its text, whichever is more.
    /// </summary>
    public class Table : Shape
    {
        internal readonly List<int> ColumnWidths = new List<int>();
        internal readonly List<int> RowHeights = new List<int>();
        internal readonly List<List<Cell>> Rows = new List<List<Cell>>();

        public int RowsNumber { get { return Rows.Count; } }
        public int ColumnsNumber { get { return ColumnWidths.Count; } }
        public override int Width { get { return ColumnWidths.Sum(); } set { } }
        public override int Height { get { return Enumerable.Range(0, Rows.Count).Sum(RowHeight); } set { } }

        public Cell GetCell(int column, int row)
        {
            return Rows[row][column];
        }

        public void SetRowHeight(int row, int height) { RowHeights[row] = height; }
        public void SetColumnWidth(int column, int width) { ColumnWidths[column] = width; }

        public void AddColumn()
        {
            ColumnWidths.Add(ColumnWidths.LastOrDefault());
            foreach (var row in Rows)
                row.Add(EmptyLike(row.LastOrDefault()));
        }

        public void DeleteColumn(int column)
        {
            ColumnWidths.RemoveAt(column);
            foreach (var row in Rows)
                row.RemoveAt(column);
        }

        public void AddRow()
        {
            RowHeights.Add(RowHeights.LastOrDefault());
            Rows.Add(ColumnWidths.Select(width => EmptyLike(null)).ToList());
        }

        public void DeleteRow(int row)
        {
            RowHeights.RemoveAt(row);
            Rows.RemoveAt(row);
        }

        private static Cell EmptyLike(Cell model)
        {
            var cell = new Cell { TextFrame = model == null ? TextFrame.Of("") : model.TextFrame.Clone() };
            cell.TextFrame.Text = "";
            return cell;
        }

        /// <summary>The set height, or the height that the cells' text needs.</summary>
        internal int RowHeight(int row)
        {
            int needed = 0;
            for (int column = 0; column < Rows[row].Count; column++)
            {
                int lines = 0, lineHeight = 0;
                foreach (Paragraph paragraph in Rows[row][column].TextFrame.Paragraphs)
                {
                    int font = paragraph.Portions.Items.Select(p => p.FontHeight).DefaultIfEmpty(18).Max();
                    int charsPerLine = Math.Max(1, (ColumnWidths[column] - 58) / (font * 4));
                    lines += Math.Max(1, (paragraph.Text.Length + charsPerLine - 1) / charsPerLine);
                    lineHeight = Math.Max(lineHeight, font * 10);
                }
                needed = Math.Max(needed, lines * lineHeight + 58);
            }
            return Math.Max(RowHeights[row], needed);
        }

        internal override Shape Clone(Presentation target)
        {
            var copy = new Table { X = X, Y = Y, Fill = Fill.Clone() };
            copy.ColumnWidths.AddRange(ColumnWidths);
            copy.RowHeights.AddRange(RowHeights);
            copy.Rows.AddRange(Rows.Select(row => row.Select(cell => new Cell { TextFrame = cell.TextFrame.Clone() }).ToList()));
            return copy;
        }
    }

    public class ShapeCollection : IEnumerable
    {
        private readonly Slide slide;
        internal readonly List<Shape> Items = new List<Shape>();

        internal ShapeCollection(Slide slide)
        {
            this.slide = slide;
        }

        public void Remove(Shape shape) { Items.Remove(shape); }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }

        public void AddPictureFrame(int pictureId, int x, int y, int width, int height)
        {
            Items.Add(new PictureFrame { Picture = slide.Parent.Pictures.Items[pictureId - 1], X = x, Y = y, Width = width, Height = height });
        }
    }

    public class Notes
    {
        public string Text { get; internal set; }
    }

    public class Slide
    {
        internal Slide(Presentation parent)
        {
            Parent = parent;
            Shapes = new ShapeCollection(this);
        }

        public ShapeCollection Shapes { get; private set; }
        public Notes Notes { get; internal set; }
        public Presentation Parent { get; internal set; }

        /// <summary>The 1-based position; setting it moves the slide there.</summary>
        public int SlidePosition
        {
            get { return Parent.Slides.Items.IndexOf(this) + 1; }
            set
            {
                Parent.Slides.Items.Remove(this);
                Parent.Slides.Items.Insert(Math.Max(0, Math.Min(value - 1, Parent.Slides.Items.Count)), this);
            }
        }

        /// <summary>Draws the slide at 72 dots per inch times the scale: pictures, table cells and text on white.</summary>
        public Image GetThumbnail(float scaleX, float scaleY)
        {
            float sx = scaleX / 8f, sy = scaleY / 8f;
            var bitmap = new Bitmap(Math.Max(1, (int)(Parent.SlideWidth * sx)), Math.Max(1, (int)(Parent.SlideHeight * sy)));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                Func<int, int, int, int, RectangleF> box = (x, y, w, h) => new RectangleF(x * sx, y * sy, w * sx, h * sy);
                foreach (Shape shape in Shapes.Items)
                {
                    var table = shape as Table;
                    var picture = shape as PictureFrame;
                    if (picture != null)
                        g.DrawImage(picture.Picture.Image, box(shape.X, shape.Y, shape.Width, shape.Height));
                    else if (table != null)
                    {
                        int y = table.Y;
                        for (int row = 0; row < table.RowsNumber; row++)
                        {
                            int x = table.X, height = table.RowHeight(row);
                            for (int column = 0; column < table.ColumnsNumber; column++)
                            {
                                RectangleF cell = box(x, y, table.ColumnWidths[column], height);
                                DrawBox(g, table.Rows[row][column].TextFrame.FillFormat, cell, true);
                                DrawText(g, table.Rows[row][column].TextFrame, cell, sy);
                                x += table.ColumnWidths[column];
                            }
                            y += height;
                        }
                    }
                    else
                    {
                        RectangleF area = box(shape.X, shape.Y, shape.Width, shape.Height);
                        DrawBox(g, shape.Fill, area, false);
                        if (shape.TextFrame != null)
                            DrawText(g, shape.TextFrame, area, sy);
                    }
                }
            }
            return bitmap;
        }

        private static void DrawBox(Graphics g, FillFormat fill, RectangleF area, bool border)
        {
            if (fill.Type == FillType.Solid)
                using (var brush = new SolidBrush(fill.ForeColor))
                    g.FillRectangle(brush, area);
            if (border)
                g.DrawRectangle(Pens.Gray, area.X, area.Y, area.Width, area.Height);
        }

        private static void DrawText(Graphics g, TextFrame frame, RectangleF area, float scale)
        {
            float y = area.Y + 4 * scale;
            foreach (Paragraph paragraph in frame.Paragraphs)
            {
                float x = area.X + 4 * scale, lineHeight = 0;
                foreach (Portion portion in paragraph.Portions)
                {
                    var style = (portion.FontBold ? FontStyle.Bold : 0) | (portion.FontItalic ? FontStyle.Italic : 0) | (portion.FontUnderline ? FontStyle.Underline : 0);
                    using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(1f, portion.FontHeight * scale * 8), style, GraphicsUnit.Pixel))
                    using (var brush = new SolidBrush(portion.FontColor))
                    {
                        SizeF size = g.MeasureString(portion.Text, font, (int)Math.Max(1, area.Right - x));
                        g.DrawString(portion.Text, font, brush, new RectangleF(x, y, Math.Max(1, area.Right - x), Math.Max(1, area.Bottom - y)));
                        x += size.Width;
                        lineHeight = Math.Max(lineHeight, size.Height);
                    }
                }
                y += Math.Max(lineHeight, 12 * scale * 8);
            }
        }
    }

    public class SlideCollection : IEnumerable
    {
        internal readonly List<Slide> Items = new List<Slide>();
        public int Count { get { return Items.Count; } }
        public int LastSlidePosition { get { return Items.Count; } }
        public void Remove(Slide slide) { Items.Remove(slide); }
        public IEnumerator GetEnumerator() { return Items.ToList().GetEnumerator(); }
    }

    public class Picture
    {
        public Picture(Presentation presentation, Image image)
        {
            Image = image;
        }

        public Image Image { get; private set; }
    }

    public class PictureCollection
    {
        internal readonly List<Picture> Items = new List<Picture>();

        /// <summary>Adds the picture to the deck; the 1-based id that AddPictureFrame takes.</summary>
        public int Add(Picture picture)
        {
            if (!Items.Contains(picture))
                Items.Add(picture);
            return Items.IndexOf(picture) + 1;
        }
    }

    public class Presentation
    {
        internal int SlideWidth = 5760, SlideHeight = 4320;
        internal readonly List<string> Fonts = new List<string> { "Arial" };
        private bool blank;

        /// <summary>A new deck of one blank slide, 10 by 7.5 inches.</summary>
        public Presentation()
        {
            Slides = new SlideCollection();
            Pictures = new PictureCollection();
            DocumentProperties = new DocumentProperties();
            Slides.Items.Add(new Slide(this));
            blank = true;
        }

        /// <summary>Loads a PPTX deck; anything else throws.</summary>
        public Presentation(Stream stream)
            : this()
        {
            Slides.Items.Clear();
            blank = false;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            PptxFile.Read(this, copy);
        }

        public SlideCollection Slides { get; private set; }
        public PictureCollection Pictures { get; private set; }
        public DocumentProperties DocumentProperties { get; private set; }

        public Slide GetSlideByPosition(int position)
        {
            return position >= 1 && position <= Slides.Count ? Slides.Items[position - 1] : null;
        }

        /// <summary>Copies the slide into the target deck at the 1-based position and returns the copy.</summary>
        public Slide CloneSlide(Slide slide, int position, Presentation target, SortedList masters)
        {
            if (target.blank)
            {
                target.SlideWidth = SlideWidth;
                target.SlideHeight = SlideHeight;
                target.blank = false;
            }
            var copy = new Slide(target) { Notes = slide.Notes == null ? null : new Notes { Text = slide.Notes.Text } };
            foreach (Shape shape in slide.Shapes.Items)
            {
                Shape shapeCopy = shape.Clone(target);
                IEnumerable<TextFrame> frames = shapeCopy is Table ? ((Table)shapeCopy).Rows.SelectMany(r => r.Select(c => c.TextFrame)) : new[] { shapeCopy.TextFrame };
                foreach (Portion portion in frames.Where(f => f != null).SelectMany(f => f.Paragraphs.Items).SelectMany(p => p.Portions.Items))
                    portion.FontIndex = target.FontIndex(Fonts[Math.Min(portion.FontIndex, Fonts.Count - 1)]);
                copy.Shapes.Items.Add(shapeCopy);
            }
            target.Slides.Items.Insert(Math.Max(0, Math.Min(position - 1, target.Slides.Count)), copy);
            return copy;
        }

        internal int FontIndex(string typeface)
        {
            if (!Fonts.Contains(typeface))
                Fonts.Add(typeface);
            return Fonts.IndexOf(typeface);
        }

        /// <summary>Saves the deck as PPTX; the stream stays open.</summary>
        public void Write(Stream stream)
        {
            PptxFile.Write(this, stream);
        }
    }
}
