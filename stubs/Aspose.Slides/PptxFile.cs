// Part of the Aspose.Slides stand-in: reads and writes the in-memory deck as a PPTX package through
// DocumentFormat.OpenXml. What it keeps: slide order and size, text shapes (paragraphs and runs with their
// font, size, bold, italic, underline and colour), solid fills, tables, pictures, notes text and the title.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Aspose.Slides
{
    internal static class PptxFile
    {
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const double EmuPerUnit = 1587.5;

        private static int Units(XAttribute emu)
        {
            return emu == null ? 0 : (int)Math.Round(long.Parse(emu.Value, CultureInfo.InvariantCulture) / EmuPerUnit);
        }

        private static string Emu(int units)
        {
            return ((long)Math.Round(units * EmuPerUnit)).ToString(CultureInfo.InvariantCulture);
        }

        private static XDocument Xml(OpenXmlPart part)
        {
            using (Stream stream = part.GetStream())
                return XDocument.Load(stream);
        }

        private static void Save(OpenXmlPart part, XElement root)
        {
            using (Stream stream = part.GetStream(FileMode.Create))
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream);
        }

        // ------------------------------------------------------------------------------------------------ reading

        public static void Read(Presentation deck, Stream stream)
        {
            using (PresentationDocument document = PresentationDocument.Open(stream, false))
            {
                PresentationPart presentationPart = document.PresentationPart;
                XElement presentation = Xml(presentationPart).Root;
                XElement size = presentation.Element(P + "sldSz");
                if (size != null)
                {
                    deck.SlideWidth = Units(size.Attribute("cx"));
                    deck.SlideHeight = Units(size.Attribute("cy"));
                }
                // Only the package title is read here and written back in Write. Aspose.Slides
                // keeps the other document properties as well.
                deck.DocumentProperties.Title = document.PackageProperties.Title;
                foreach (XElement id in presentation.Elements(P + "sldIdLst").Elements(P + "sldId"))
                {
                    var slidePart = (SlidePart)presentationPart.GetPartById(id.Attribute(R + "id").Value);
                    var slide = new Slide(deck);
                    foreach (XElement element in Xml(slidePart).Root.Element(P + "cSld").Element(P + "spTree").Elements())
                    {
                        Shape shape = ReadShape(deck, slidePart, element);
                        if (shape != null)
                            slide.Shapes.Items.Add(shape);
                    }
                    if (slidePart.NotesSlidePart != null)
                    {
                        XElement body = Xml(slidePart.NotesSlidePart).Root.Descendants(P + "sp")
                            .FirstOrDefault(sp => sp.Descendants(P + "ph").Any(ph => (string)ph.Attribute("type") == "body"));
                        if (body != null && body.Element(P + "txBody") != null)
                            slide.Notes = new Notes { Text = ReadText(deck, body.Element(P + "txBody")).Text };
                    }
                    deck.Slides.Items.Add(slide);
                }
            }
        }

        /// <summary>
        /// Any element other than sp, pic or a table graphicFrame, such as a group, connector or
        /// chart, is dropped because this stub returns null for it. Aspose.Slides loads those as
        /// GroupShape, Connector and Chart.
        /// </summary>
        private static Shape ReadShape(Presentation deck, SlidePart slidePart, XElement element)
        {
            XElement transform = element.Name == P + "graphicFrame" ? element.Element(P + "xfrm") : element.Elements(P + "spPr").Elements(A + "xfrm").FirstOrDefault();
            Shape shape;
            if (element.Name == P + "sp")
                shape = new Shape { TextFrame = element.Element(P + "txBody") == null ? null : ReadText(deck, element.Element(P + "txBody")), Fill = ReadFill(element.Element(P + "spPr")) };
            else if (element.Name == P + "pic")
            {
                string id = (string)element.Descendants(A + "blip").Attributes(R + "embed").FirstOrDefault();
                var bytes = new MemoryStream();
                using (Stream image = slidePart.GetPartById(id).GetStream())
                    image.CopyTo(bytes);
                var picture = new Picture(deck, Image.FromStream(bytes));
                deck.Pictures.Add(picture);
                shape = new PictureFrame { Picture = picture };
            }
            else if (element.Name == P + "graphicFrame" && element.Descendants(A + "tbl").Any())
            {
                var table = new Table();
                XElement tbl = element.Descendants(A + "tbl").First();
                table.ColumnWidths.AddRange(tbl.Element(A + "tblGrid").Elements(A + "gridCol").Select(column => Units(column.Attribute("w"))));
                foreach (XElement row in tbl.Elements(A + "tr"))
                {
                    table.RowHeights.Add(Units(row.Attribute("h")));
                    table.Rows.Add(row.Elements(A + "tc").Select(cell =>
                    {
                        TextFrame frame = cell.Element(A + "txBody") == null ? TextFrame.Of("") : ReadText(deck, cell.Element(A + "txBody"));
                        frame.FillFormat = ReadFill(cell.Element(A + "tcPr"));
                        return new Cell { TextFrame = frame };
                    }).ToList());
                }
                shape = table;
            }
            else
                return null;
            if (transform != null)
            {
                shape.X = Units(transform.Element(A + "off").Attribute("x"));
                shape.Y = Units(transform.Element(A + "off").Attribute("y"));
                if (!(shape is Table))
                {
                    shape.Width = Units(transform.Element(A + "ext").Attribute("cx"));
                    shape.Height = Units(transform.Element(A + "ext").Attribute("cy"));
                }
            }
            return shape;
        }

        /// <summary>
        /// Only srgbClr colours are read, so a scheme colour reads as no fill here and as black
        /// text in ReadText. Aspose.Slides resolves scheme colours.
        /// </summary>
        private static FillFormat ReadFill(XElement properties)
        {
            XElement color = properties == null ? null : properties.Elements(A + "solidFill").Elements(A + "srgbClr").FirstOrDefault();
            return color == null ? new FillFormat() : new FillFormat { Type = FillType.Solid, ForeColor = ReadColor(color) };
        }

        private static Color ReadColor(XElement srgb)
        {
            return Color.FromArgb(int.Parse("FF" + (string)srgb.Attribute("val"), NumberStyles.HexNumber));
        }

        private static TextFrame ReadText(Presentation deck, XElement body)
        {
            var frame = new TextFrame();
            foreach (XElement p in body.Elements(A + "p"))
            {
                // Automatic numbering counts as a plain bullet, and WriteText writes every bullet
                // back as a "•" character, so numbered lists return as bulleted. Aspose.Slides
                // keeps the numbering.
                var paragraph = new Paragraph { HasBullet = p.Elements(A + "pPr").Elements().Any(e => e.Name.LocalName.StartsWith("buChar") || e.Name.LocalName.StartsWith("buAutoNum")) };
                foreach (XElement run in p.Elements().Where(e => e.Name == A + "r" || e.Name == A + "fld"))
                {
                    XElement properties = run.Element(A + "rPr") ?? new XElement(A + "rPr");
                    XElement color = properties.Elements(A + "solidFill").Elements(A + "srgbClr").FirstOrDefault();
                    string typeface = (string)properties.Elements(A + "latin").Attributes("typeface").FirstOrDefault();
                    // The integer division drops fractional point sizes, so sz 1050 gives 10,
                    // whereas Aspose.Slides keeps fractional font heights. A run with no sz gets
                    // 18 here rather than an inherited size.
                    paragraph.Portions.Add(new Portion
                    {
                        Text = (string)run.Element(A + "t") ?? "",
                        FontHeight = properties.Attribute("sz") == null ? 18 : int.Parse((string)properties.Attribute("sz"), CultureInfo.InvariantCulture) / 100,
                        FontBold = (string)properties.Attribute("b") == "1",
                        FontItalic = (string)properties.Attribute("i") == "1",
                        FontUnderline = properties.Attribute("u") != null && (string)properties.Attribute("u") != "none",
                        FontColor = color == null ? Color.Black : ReadColor(color),
                        FontIndex = typeface == null ? 0 : deck.FontIndex(typeface)
                    });
                }
                if (paragraph.Portions.Count == 0)
                    paragraph.Portions.Add(new Portion());
                frame.Paragraphs.Items.Add(paragraph);
            }
            if (frame.Paragraphs.Count == 0)
                frame.Text = "";
            return frame;
        }

        // ------------------------------------------------------------------------------------------------ writing

        public static void Write(Presentation deck, Stream stream)
        {
            var buffer = new MemoryStream();
            using (PresentationDocument document = PresentationDocument.Create(buffer, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
            {
                PresentationPart presentationPart = document.AddPresentationPart();
                // Write always emits one fixed master, layout and plain theme, whatever the source
                // file had. Aspose.Slides keeps the source masters, layouts and theme.
                var master = presentationPart.AddNewPart<SlideMasterPart>("rId1");
                var theme = master.AddNewPart<ThemePart>("rId2");
                presentationPart.AddPart(theme, "rId2");
                var layout = master.AddNewPart<SlideLayoutPart>("rId1");
                layout.AddPart(master, "rId1");
                Save(theme, Theme());
                Save(master, new XElement(P + "sldMaster", Namespaces(), EmptyTree(),
                    new XElement(P + "clrMap", new XAttribute("bg1", "lt1"), new XAttribute("tx1", "dk1"), new XAttribute("bg2", "lt2"), new XAttribute("tx2", "dk2"),
                        new[] { "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" }.Select(n => new XAttribute(n, n))),
                    new XElement(P + "sldLayoutIdLst", new XElement(P + "sldLayoutId", new XAttribute("id", "2147483649"), new XAttribute(R + "id", "rId1")))));
                Save(layout, new XElement(P + "sldLayout", Namespaces(), EmptyTree(), new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));

                var slideIds = new XElement(P + "sldIdLst");
                int number = 0;
                foreach (Slide slide in deck.Slides.Items)
                {
                    number++;
                    var slidePart = presentationPart.AddNewPart<SlidePart>("rId" + (10 + number));
                    slidePart.AddPart(layout, "rId1");
                    slideIds.Add(new XElement(P + "sldId", new XAttribute("id", 255 + number), new XAttribute(R + "id", "rId" + (10 + number))));
                    XElement tree = EmptyTree().Element(P + "spTree");
                    int shapeId = 1;
                    foreach (Shape shape in slide.Shapes.Items)
                        tree.Add(WriteShape(deck, slidePart, shape, ++shapeId));
                    Save(slidePart, new XElement(P + "sld", Namespaces(), new XElement(P + "cSld", tree), new XElement(P + "clrMapOvr", new XElement(A + "masterClrMapping"))));
                    if (slide.Notes != null)
                    {
                        var notesPart = slidePart.AddNewPart<NotesSlidePart>("rId2");
                        notesPart.AddPart(slidePart, "rId1");
                        XElement notesTree = EmptyTree().Element(P + "spTree");
                        notesTree.Add(new XElement(P + "sp",
                            new XElement(P + "nvSpPr", new XElement(P + "cNvPr", new XAttribute("id", 2), new XAttribute("name", "Notes")), new XElement(P + "cNvSpPr"),
                                new XElement(P + "nvPr", new XElement(P + "ph", new XAttribute("type", "body"), new XAttribute("idx", 1)))),
                            new XElement(P + "spPr"), WriteText(deck, TextFrame.Of(slide.Notes.Text), P + "txBody")));
                        Save(notesPart, new XElement(P + "notes", Namespaces(), new XElement(P + "cSld", notesTree)));
                    }
                }
                Save(presentationPart, new XElement(P + "presentation", Namespaces(),
                    new XElement(P + "sldMasterIdLst", new XElement(P + "sldMasterId", new XAttribute("id", "2147483648"), new XAttribute(R + "id", "rId1"))),
                    number > 0 ? slideIds : null,
                    new XElement(P + "sldSz", new XAttribute("cx", Emu(deck.SlideWidth)), new XAttribute("cy", Emu(deck.SlideHeight))),
                    new XElement(P + "notesSz", new XAttribute("cx", Emu(deck.SlideHeight)), new XAttribute("cy", Emu(deck.SlideWidth)))));
                document.PackageProperties.Title = deck.DocumentProperties.Title;
            }
            buffer.WriteTo(stream);
        }

        private static XAttribute[] Namespaces()
        {
            return new[] { new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "p", P), new XAttribute(XNamespace.Xmlns + "r", R) };
        }

        private static XElement EmptyTree()
        {
            return new XElement(P + "cSld", new XElement(P + "spTree",
                new XElement(P + "nvGrpSpPr", new XElement(P + "cNvPr", new XAttribute("id", 1), new XAttribute("name", "")), new XElement(P + "cNvGrpSpPr"), new XElement(P + "nvPr")),
                new XElement(P + "grpSpPr")));
        }

        private static XElement Transform(XName name, Shape shape)
        {
            return new XElement(name, new XElement(A + "off", new XAttribute("x", Emu(shape.X)), new XAttribute("y", Emu(shape.Y))),
                new XElement(A + "ext", new XAttribute("cx", Emu(shape.Width)), new XAttribute("cy", Emu(shape.Height))));
        }

        private static XElement Names(XName name, int id, string kind, XElement properties)
        {
            return new XElement(name, new XElement(P + "cNvPr", new XAttribute("id", id), new XAttribute("name", kind + " " + id)), properties, new XElement(P + "nvPr"));
        }

        private static XElement Rectangle()
        {
            return new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"));
        }

        private static XElement WriteShape(Presentation deck, SlidePart slidePart, Shape shape, int id)
        {
            var picture = shape as PictureFrame;
            var table = shape as Table;
            if (picture != null)
            {
                // Every picture is re-encoded as PNG, whereas Aspose.Slides keeps each image's own
                // format.
                ImagePart image = slidePart.AddImagePart(ImagePartType.Png);
                using (Stream stream = image.GetStream(FileMode.Create))
                    picture.Picture.Image.Save(stream, ImageFormat.Png);
                return new XElement(P + "pic", Names(P + "nvPicPr", id, "Picture", new XElement(P + "cNvPicPr")),
                    new XElement(P + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", slidePart.GetIdOfPart(image))), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                    new XElement(P + "spPr", Transform(A + "xfrm", shape), Rectangle()));
            }
            if (table != null)
                return new XElement(P + "graphicFrame",
                    Names(P + "nvGraphicFramePr", id, "Table", new XElement(P + "cNvGraphicFramePr", new XElement(A + "graphicFrameLocks", new XAttribute("noGrp", 1)))),
                    Transform(P + "xfrm", table),
                    new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"),
                        new XElement(A + "tbl", new XElement(A + "tblPr", new XAttribute("firstRow", 1)),
                            new XElement(A + "tblGrid", table.ColumnWidths.Select(w => new XElement(A + "gridCol", new XAttribute("w", Emu(w))))),
                            table.Rows.Select((row, r) => new XElement(A + "tr", new XAttribute("h", Emu(table.RowHeight(r))),
                                row.Select(cell => new XElement(A + "tc", WriteText(deck, cell.TextFrame, A + "txBody"), new XElement(A + "tcPr", WriteFill(cell.TextFrame.FillFormat))))))))));
            return new XElement(P + "sp", Names(P + "nvSpPr", id, "Shape", new XElement(P + "cNvSpPr")),
                new XElement(P + "spPr", Transform(A + "xfrm", shape), Rectangle(), WriteFill(shape.Fill)),
                shape.TextFrame == null ? null : WriteText(deck, shape.TextFrame, P + "txBody"));
        }

        private static XElement WriteFill(FillFormat fill)
        {
            return fill.Type != FillType.Solid ? null : new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", (fill.ForeColor.ToArgb() & 0xFFFFFF).ToString("X6"))));
        }

        private static XElement WriteText(Presentation deck, TextFrame frame, XName name)
        {
            return new XElement(name, new XElement(A + "bodyPr", new XAttribute("wrap", "square")), new XElement(A + "lstStyle"),
                frame.Paragraphs.Items.Select(paragraph => new XElement(A + "p",
                    paragraph.HasBullet ? new XElement(A + "pPr", new XElement(A + "buChar", new XAttribute("char", "•"))) : null,
                    paragraph.Portions.Items.Select(portion => new XElement(A + "r",
                        new XElement(A + "rPr", new XAttribute("lang", "en-US"), new XAttribute("sz", portion.FontHeight * 100),
                            new XAttribute("b", portion.FontBold ? 1 : 0), new XAttribute("i", portion.FontItalic ? 1 : 0), new XAttribute("u", portion.FontUnderline ? "sng" : "none"),
                            new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", (portion.FontColor.ToArgb() & 0xFFFFFF).ToString("X6")))),
                            new XElement(A + "latin", new XAttribute("typeface", deck.Fonts[Math.Min(portion.FontIndex, deck.Fonts.Count - 1)]))),
                        new XElement(A + "t", portion.Text))))));
        }

        /// <summary>The plainest complete theme: colours, fonts and three fill, line, effect and background styles.</summary>
        private static XElement Theme()
        {
            Func<string, string, XElement> color = (name, rgb) => new XElement(A + name, new XElement(A + "srgbClr", new XAttribute("val", rgb)));
            Func<XElement> solid = () => new XElement(A + "solidFill", new XElement(A + "schemeClr", new XAttribute("val", "phClr")));
            Func<string, XElement> font = name => new XElement(A + name, new XElement(A + "latin", new XAttribute("typeface", "Arial")), new XElement(A + "ea", new XAttribute("typeface", "")), new XElement(A + "cs", new XAttribute("typeface", "")));
            return new XElement(A + "theme", new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute("name", "Plain"),
                new XElement(A + "themeElements",
                    new XElement(A + "clrScheme", new XAttribute("name", "Plain"),
                        color("dk1", "000000"), color("lt1", "FFFFFF"), color("dk2", "1F497D"), color("lt2", "EEECE1"), color("accent1", "4F81BD"), color("accent2", "C0504D"),
                        color("accent3", "9BBB59"), color("accent4", "8064A2"), color("accent5", "4BACC6"), color("accent6", "F79646"), color("hlink", "0000FF"), color("folHlink", "800080")),
                    new XElement(A + "fontScheme", new XAttribute("name", "Plain"), font("majorFont"), font("minorFont")),
                    new XElement(A + "fmtScheme", new XAttribute("name", "Plain"),
                        new XElement(A + "fillStyleLst", solid(), solid(), solid()),
                        new XElement(A + "lnStyleLst", Enumerable.Range(1, 3).Select(i => new XElement(A + "ln", new XAttribute("w", 9525 * i), solid()))),
                        new XElement(A + "effectStyleLst", Enumerable.Range(1, 3).Select(i => new XElement(A + "effectStyle", new XElement(A + "effectLst")))),
                        new XElement(A + "bgFillStyleLst", solid(), solid(), solid()))));
        }
    }
}
