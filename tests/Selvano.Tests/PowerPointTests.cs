/*
 * Drives the PowerPoint jobs through the IPowerPointGenerator from Utilities, handing it
 * MainService and a session so that it reads and writes slideshow objects through the service.
 * Each result is checked by opening the stored "slideshow" binary with the Open XML SDK and
 * reading slide texts, table rows and image parts in the order of SlideIdList. NewSlideshow gives
 * a test a fresh, non-template output deck paired with the user's template from GetObjectIds. Each
 * test therefore writes to its own deck while sharing that template.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using DocumentFormat.OpenXml.Packaging;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;

namespace Selvano.Tests
{
    /// <summary>
    /// The PowerPoint jobs: refused through the service without a licence, and behind that check through the
    /// generator that the service loaded, with a service client against the core stand-in.
    /// </summary>
    public class PowerPointTests
    {
        private readonly MainService service = new MainService();
        private readonly string session = Core.SignIn();
        /// <summary>
        /// The generator is called directly, behind the licence check that MainService applies to
        /// its own PowerPoint operations.
        /// </summary>
        private readonly IPowerPointGenerator generator = Utilities.PowerPointGeneratorInstance;

        private string Create(string name, string parents = "")
        {
            return service.CreateObject(session, "PO", "process", name, parents, null, "");
        }

        /// <summary>The texts of each slide of the stored slideshow, and its number of pictures.</summary>
        private string[] Slides(string slideshow, out int pictures)
        {
            byte[] pptx = service.GetBinaryData(session, slideshow, "slideshow", "").Content;
            using (var deck = PresentationDocument.Open(new MemoryStream(pptx), false))
            {
                var parts = SlideParts(deck).ToList();
                pictures = parts.Sum(part => part.ImageParts.Count());
                // Joins a slide's non-blank texts with "|"; an analysis slide, for example, gives
                // "Regions|Region|Total|North|10|South|20".
                return parts.Select(part => string.Join("|", part.Slide.Descendants<A.Text>().Select(t => t.Text).Where(t => t.Trim().Length > 0))).ToArray();
            }
        }

        /// <summary>The deck's slides in their order.</summary>
        private static IEnumerable<SlidePart> SlideParts(PresentationDocument deck)
        {
            // The slide parts of a package need not follow the presentation order, so each SlideId
            // of the list is resolved to its part in turn.
            return deck.PresentationPart.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
                .Select(id => (SlidePart)deck.PresentationPart.GetPartById(id.RelationshipId));
        }

        private string[] NewSlideshow()
        {
            string[] ids = generator.GetObjectIds(service, Core.SignIn());
            string slideshow = service.CreateObject(session, "PO", "powerpointslideshow", "PowerPoint slideshow", "", new[] { new[] { "istemplate", "0" }, new[] { "istemporary", "0" } }, "ClearParents=true");
            // Index 1 of GetObjectIds is the template, as the test at 527 checks through its
            // istemplate attribute.
            return new[] { slideshow, ids[1] };
        }

        [Fact]
        public void ServiceRefusesEveryPowerPointOperationWithoutLicence()
        {
            // All four service operations must be refused with the same licence message before any
            // id they were given is looked at.
            foreach (Action call in new Action[]
            {
                () => service.PowerPointGetObjectIds(session), () => service.PowerPointGetSlideAmount(session, "PO.0.1"),
                () => service.PowerPointAddSlides(session, "PO.0.1", "PO.0.1", new[] { "x" }, new[] { "flowchart" }, new[] { "" }),
                () => service.PowerPointGetSlideshowAsStream(session, "PO.0.1")
            })
                Assert.Equal("PowerPoint export not licensed", Assert.Throws<FaultException<SelvanoException>>(call).Message);
        }

        [Fact]
        public void ObjectIdsAreTheUsersSlideshowAndTemplateMadeOnFirstUse()
        {
            string user = "carol" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string[] first = generator.GetObjectIds(service, session);
            // A second session for the same user gets the same two ids, so they are kept per user.
            Assert.Equal(first, generator.GetObjectIds(service, Core.SignIn()));
            Assert.Equal("1", service.GetAttributeAsString(session, first[1], "istemplate", ""));
            Assert.Equal("PowerPoint slideshow", service.GetAttributeAsString(session, first[0], "typename", ""));
            // The user's own slideshow starts empty, and the template holds five slides.
            Assert.Equal(0, generator.SlideAmount(service, session, first[0]));
            Assert.Equal(5, generator.SlideAmount(service, session, first[1]));
        }

        [Fact]
        public void GraphAndAnalysisSlidesAreMadeFromTheTemplate()
        {
            string[] ids = NewSlideshow();
            string process = Create("Sales process");
            Create("step", process);
            string analysis = "<table><viewname>Regions</viewname><tr><td>Region</td><td>Total</td></tr><tr><td>North</td><td>10</td></tr><tr><td>South</td><td>20</td></tr></table>";
            // The items array runs parallel to the kinds and options arrays. Graph kinds take an
            // object id, and the analysis kind takes the table markup itself.
            generator.AddSlides(service, session, ids[0], ids[1], new[] { process, process, process, process, analysis },
                new[] { "flowchart", "scorecard", "strategymap", "scorecardgraph", "analysis" }, new[] { "", "", "", "", "" });

            int pictures;
            string[] slides = Slides(ids[0], out pictures);
            // Each graph slide shows the process name. The analysis slide shows the view name
            // followed by the table cells in row order.
            Assert.Equal(new[] { "Sales process", "Sales process", "Sales process", "Sales process", "Regions|Region|Total|North|10|South|20" }, slides);
            // One picture for each of the four graph slides.
            Assert.Equal(4, pictures);
            Assert.Equal(5, generator.SlideAmount(service, session, ids[0]));
            Assert.True(generator.IsBinaryValidFile(service, session, ids[0]));

            using (var preview = new Bitmap(generator.PreviewImage(service, session, ids[0], 4)))
                Assert.Equal(new Size(720, 540), preview.Size);
        }

        [Fact]
        public void AnalysisSlideHoldsTheHeaderAndExactlyTheRowsGiven()
        {
            // Temporary objects, which GetObjectIds does not take for the user's own slideshow or template.
            string[] ids = { service.CreateObject(session, "PO", "powerpointslideshow", "PowerPoint slideshow", "", new[] { new[] { "istemplate", "0" }, new[] { "istemporary", "1" } }, ""),
                             generator.GetObjectIds(service, session)[1] };
            // A template whose analysis table has three data rows: the shipped one with its data row copied twice.
            byte[] shipped = service.GetBinaryData(session, ids[1], "slideshow", "").Content;
            // The copy goes into an expandable MemoryStream because the deck is opened for writing
            // and may grow; a stream built over a byte array has a fixed size.
            var pptx = new MemoryStream();
            pptx.Write(shipped, 0, shipped.Length);
            using (var deck = PresentationDocument.Open(pptx, true))
            {
                // The template's last table row is cloned twice, so that table ends with three
                // data rows.
                A.TableRow row = deck.PresentationPart.SlideParts.SelectMany(part => part.Slide.Descendants<A.TableRow>()).Last();
                row.InsertAfterSelf((A.TableRow)row.CloneNode(true));
                row.InsertAfterSelf((A.TableRow)row.CloneNode(true));
                // The title's tag follows a bold run in the same paragraph.
                A.Run title = deck.PresentationPart.SlideParts.SelectMany(part => part.Slide.Descendants<A.Run>()).Single(run => run.Text.Text == "<viewname>");
                // Expects the filled-in title to keep the bold "View: " run that comes before the
                // <viewname> tag, giving "View: V" at 589.
                title.InsertBeforeSelf(new A.Run(new A.RunProperties { Bold = true }, new A.Text("View: ")));
            }
            string template = service.CreateObject(session, "PO", "powerpointslideshow", "three row template", "", new[] { new[] { "istemplate", "1" }, new[] { "istemporary", "1" } }, "");
            service.SetBinaryData(session, template, "slideshow", new BinaryData(pptx.ToArray(), "t.ppt", "application/vnd.ms.powerpoint"), "");

            // The second row of the last table is too tall to share a slide with the first, and so is the third with the second.
            string[] rows = { "Region|Total", "North|1", "South|2", "East|3" }, tall = { "Region|Total", "North|1", "Tall|" + string.Join("\n", Enumerable.Repeat("x", 120)), "East|3" };
            // Builds the table markup from the header plus the first n data rows; table(rows, 1)
            // gives the header and North|1.
            Func<string[], int, string> table = (given, n) => "<table><viewname>V</viewname>" + string.Concat(given.Take(n + 1).Select(r => "<tr><td>" + r.Replace("|", "</td><td>") + "</td></tr>")) + "</table>";
            generator.AddSlides(service, session, ids[0], template, new[] { table(rows, 0), table(rows, 1), table(rows, 2), table(rows, 3), table(tall, 3) },
                new[] { "analysis", "analysis", "analysis", "analysis", "analysis" }, new[] { "", "", "", "", "" });
            generator.AddSlides(service, session, ids[0], ids[1], new[] { table(rows, 0), table(rows, 1) }, new[] { "analysis", "analysis" }, new[] { "", "" });

            using (var deck = PresentationDocument.Open(new MemoryStream(service.GetBinaryData(session, ids[0], "slideshow", "").Content), false))
            {
                // Expected nine slides. The first four hold exactly the header plus 0 to 3 rows,
                // so unused template rows are dropped. The tall table splits into three slides,
                // each the header plus one row, with the expected text leaving out the tall cell's
                // newlines. The shipped template adds two more.
                Assert.Equal(new[] { 0, 1, 2, 3 }.Select(n => string.Join("/", rows.Take(n + 1)))
                    .Concat(new[] { 1, 2, 3 }.Select(n => tall[0] + "/" + tall[n].Replace("\n", ""))).Concat(new[] { 0, 1 }.Select(n => string.Join("/", rows.Take(n + 1)))),
                    SlideParts(deck).Select(part => string.Join("/", part.Slide.Descendants<A.TableRow>()
                        .Select(r => string.Join("|", r.Elements<A.TableCell>().Select(c => c.InnerText))))));
                // Only the seven slides made from the modified template carry the "View: " prefix.
                Assert.Equal(Enumerable.Repeat("View: V", 7).Concat(new[] { "V", "V" }),
                    SlideParts(deck).Select(part => string.Concat(part.Slide.Descendants<A.Text>().Where(t => !t.Ancestors<A.Table>().Any()).Select(t => t.Text))));
            }
        }

        [Fact]
        public void RecursiveFlowchartFollowsTheProcessLevels()
        {
            string[] ids = NewSlideshow();
            string root = Create("Level 1"), a = Create("Level 1.1"), b = Create("Level 1.1.1");
            // The processlevels references link Level 1 to 1.1 and 1.1 to 1.1.1. The recursive
            // option follows them, giving one slide per level in that order.
            service.AddReference(session, root, "processlevels", a, "");
            service.AddReference(session, a, "processlevels", b, "");
            generator.AddSlides(service, session, ids[0], ids[1], new[] { root }, new[] { "flowchart" }, new[] { "recursive" });
            int pictures;
            Assert.Equal(new[] { "Level 1", "Level 1.1", "Level 1.1.1" }, Slides(ids[0], out pictures));

            string[] model = NewSlideshow();
            // Starting from PO.0 with the recursive option, the slides must still reach the
            // deepest level.
            generator.AddSlides(service, session, model[0], model[1], new[] { "PO.0" }, new[] { "flowchart" }, new[] { "recursive" });
            Assert.Contains("Level 1.1.1", Slides(model[0], out pictures));
        }

        [Fact]
        public void SlidesAreRemovedMovedAppendedAndEmptied()
        {
            string[] ids = NewSlideshow(), other = NewSlideshow();
            string[] names = { "one", "two", "three", "four" };
            generator.AddSlides(service, session, ids[0], ids[1], names.Select(n => Create(n)).ToArray(), names.Select(n => "flowchart").ToArray(), names.Select(n => "").ToArray());
            int pictures;
            // Moving index 3 to place 0 turns one, two, three, four into four, one, two, three.
            // Moving index 0 to place 2 then gives one, two, four, three.
            generator.MoveSlides(service, session, ids[0], new[] { 3 }, 0);
            Assert.Equal(new[] { "four", "one", "two", "three" }, Slides(ids[0], out pictures));
            generator.MoveSlides(service, session, ids[0], new[] { 0 }, 2);
            Assert.Equal(new[] { "one", "two", "four", "three" }, Slides(ids[0], out pictures));
            // Onto a place that is itself moved: the slides stay where they are.
            generator.MoveSlides(service, session, ids[0], new[] { 0 }, 0);
            generator.MoveSlides(service, session, ids[0], new[] { 1, 2 }, 2);
            Assert.Equal(new[] { "one", "two", "four", "three" }, Slides(ids[0], out pictures));
            // Indices 1 and 2 of one, two, four, three are two and four, which leaves one and
            // three.
            generator.RemoveSlides(service, session, ids[0], new[] { 1, 2 });
            Assert.Equal(new[] { "one", "three" }, Slides(ids[0], out pictures));

            // Each append adds the source's two slides again, and their pictures come along,
            // giving four in all.
            generator.AppendSlideshows(service, session, other[0], ids[0]);
            generator.AppendSlideshows(service, session, other[0], ids[0]);
            Assert.Equal(new[] { "one", "three", "one", "three" }, Slides(other[0], out pictures));
            Assert.Equal(4, pictures);

            // Emptying clears the stored binary entirely, and an empty binary counts as zero
            // slides.
            generator.EmptySlideshow(service, session, other[0]);
            Assert.Empty(service.GetBinaryData(session, other[0], "slideshow", "").Content);
            Assert.Equal(0, generator.SlideAmount(service, session, other[0]));
        }

        [Fact]
        public void BadParametersUnknownIdsAndFilesThatAreNoPresentationAreRefused()
        {
            string[] ids = NewSlideshow();
            // Items, kinds and options of different lengths are refused with "Invalid parameters".
            Assert.Equal("Invalid parameters", Assert.Throws<FaultException<SelvanoException>>(() =>
                generator.AddSlides(service, session, ids[0], ids[1], new[] { "PO.0.1" }, new[] { "flowchart", "scorecard" }, new[] { "" })).Message);
            Assert.Throws<FaultException<SelvanoException>>(() => generator.AppendSlideshows(service, session, ids[0], "PO.0.999999"));
            string broken = Create("not a deck");
            // Bytes that are not a presentation are stored without complaint, and
            // IsBinaryValidFile then reports false.
            service.SetBinaryData(session, broken, "slideshow", new BinaryData(new byte[] { 1, 2, 3 }, "x.ppt", "application/vnd.ms.powerpoint"), "");
            Assert.False(generator.IsBinaryValidFile(service, session, broken));
            // An analysis table whose only row has no cells is refused.
            Assert.Throws<FaultException<SelvanoException>>(() => generator.AddSlides(service, session, ids[0], ids[1],
                new[] { "<table><tr/></table>" }, new[] { "analysis" }, new[] { "" }));
        }
    }
}
