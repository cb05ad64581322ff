/*
 * Runs Word report generation from template objects on a signed-in MainService. A small DOCX with
 * header and footer tags is built in memory, stored as a template's binary attribute, and then
 * checked for the report objects created, their publisher, creator and status attributes, and
 * their text and formatting. Each template starts with one old report, so replacement, keeping on
 * failure, and per-publisher generation can be seen. The last test calls the Manager steps
 * directly, in the order generation needs: gather old reports, generate for each publisher, update
 * the status, then remove the old ones.
 */
using System.IO;
using System.Linq;
using System.ServiceModel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Selvano.Reporting.Word.Generation.Report;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Xunit;

namespace Selvano.Tests
{
    /// <summary>
    /// Word reports through CoreService.GenerateWordReport, and the manager's own calls behind the core's licence check.
    /// </summary>
    public class WordReportTests
    {
        private readonly MainService service = new MainService();
        private readonly string session = Core.SignIn();

        private static byte[] Docx(params string[] paragraphs)
        {
            var stream = new MemoryStream();
            using (var word = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                // A run written "*text*" is bold; every template has a header and a footer with a tag.
                MainDocumentPart main = word.AddMainDocumentPart();
                // Each paragraph string is split on '|' into runs. A part starting with '*'
                // becomes a bold run with its stars trimmed and its spaces kept, so "Approved by:
                // " keeps its trailing space.
                main.Document = new Document(new Body(paragraphs.Select(p => new Paragraph(p.Split('|').Select(part => part.StartsWith("*")
                    ? new Run(new RunProperties(new Bold()), new Text(part.Trim('*')) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })
                    : new Run(new Text(part)))))));
                HeaderPart header = main.AddNewPart<HeaderPart>();
                header.Header = new Header(new Paragraph(new Run(new Text("Header <name>"))));
                FooterPart footer = main.AddNewPart<FooterPart>();
                footer.Footer = new Footer(new Paragraph(new Run(new Text("Footer <owner>"))));
                // The header and footer only show in the document once section properties
                // reference them by relationship id.
                main.Document.Body.Append(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) },
                    new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footer) }));
            }
            // Called after the using block has disposed the document, so the package has been
            // written; MemoryStream.ToArray still works after the stream is closed.
            return stream.ToArray();
        }

        private static string Text(byte[] docx)
        {
            using (var word = WordprocessingDocument.Open(new MemoryStream(docx), false))
                return string.Join("\n", word.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText));
        }

        /// <summary>A template with two publishers and one old report; the tag &lt;owner&gt; is split over two runs.</summary>
        private string Template(string forEachUser, byte[] docx, out string oldReport)
        {
            // Two publishers and an owner of Alice are set. The template's name is "Budget", which
            // fills the name tag.
            string template = service.CreateObject(session, "PO", "wordreporttemplate", "Budget", "", new[]
            {
                new[] { "publishers", "UM.0.1,UM.0.2" }, new[] { "publishforeachuser", forEachUser }, new[] { "owner", "Alice" }
            }, "");
            service.SetBinaryData(session, template, "template", new BinaryData(docx, "t.docx", "application/msword"), "");
            // Created as a child of the template, so it is among the template's subobjects that
            // the checks query.
            oldReport = service.CreateObject(session, "PO", "wordreport", "old", template, null, "");
            return template;
        }

        private string[] Reports(string template)
        {
            // Only wordreport children of the template are returned, with "publisher" also passed.
            // The per-user test expects UM.0.1's report before UM.0.2's.
            return service.QueryObjectIds(session, "[" + template + "].subobjects", "type=\"wordreport\"", "publisher", "").ToArray();
        }

        private static void Generate(string template)
        {
            // Uses a fresh service and session, and passes the Id of the parsed ObjectId rather
            // than the whole id string.
            new MainService().GenerateWordReport(Core.SignIn(), new ObjectId(template).Id.ToString());
        }

        [Fact]
        public void ReportPublishedOnceReplacesTheOldOne()
        {
            // The owner tag is split over two runs in the second paragraph. In the third paragraph
            // a bold label precedes a plain tag.
            string oldReport, template = Template("0", Docx("Report <name>", "Owner: <ow|ner>", "*Approved by: *|<owner>"), out oldReport);
            Generate(template);
            // With publishforeachuser set to "0", exactly one report is left and it is not the old
            // one.
            string report = Assert.Single(Reports(template));
            Assert.NotEqual(oldReport, report);
            byte[] content = service.GetBinaryData(session, report, "report", "").Content;
            Assert.Equal("Report Budget\nOwner: Alice\nApproved by: Alice", Text(content));
            using (var word = WordprocessingDocument.Open(new MemoryStream(content), false))
            {
                Assert.Equal("Header Budget", word.MainDocumentPart.HeaderParts.Single().Header.InnerText);
                Assert.Equal("Footer Alice", word.MainDocumentPart.FooterParts.Single().Footer.InnerText);
                // Replacing the tag must keep the runs separate: the label stays bold and the
                // value stays plain.
                Assert.Equal(new[] { "Approved by: |bold", "Alice|plain" }, word.MainDocumentPart.Document.Body.Elements<Paragraph>().Last().Elements<Run>()
                    .Select(run => run.InnerText + "|" + (run.RunProperties?.Bold != null ? "bold" : "plain")));
            }
            // The single report goes to the first publisher in the list.
            Assert.Equal("UM.0.1", service.GetAttributeAsString(session, report, "publisher", ""));
            Assert.Equal("generated", service.GetAttributeAsString(session, template, "status", ""));
        }

        [Fact]
        public void ReportPublishedForEachUserMakesOnePerPublisher()
        {
            string oldReport, template = Template("1", Docx("Report <name>"), out oldReport);
            Generate(template);
            string[] reports = Reports(template);
            Assert.DoesNotContain(oldReport, reports);
            Assert.Equal(new[] { "UM.0.1", "UM.0.2" }, reports.Select(r => service.GetAttributeAsString(session, r, "publisher", "")));
            // The second report is credited to its own publisher as creator.
            Assert.Equal("UM.0.2", service.GetAttributeAsString(session, reports[1], "creator", ""));
        }

        [Fact]
        public void FailedGenerationKeepsTheOldReportsAndMarksTheTemplateFailed()
        {
            // These bytes are not a DOCX, so generation fails for every publisher.
            string oldReport, template = Template("1", new byte[] { 1, 2, 3 }, out oldReport);
            Generate(template);
            // After the failure only the old report remains, and the template is marked failed.
            Assert.Equal(new[] { oldReport }, Reports(template));
            Assert.Equal("failed", service.GetAttributeAsString(session, template, "status", ""));
        }

        [Fact]
        public void CoreCallbackIsRefusedWithoutLicenceAndTheManagerDoesTheWorkBehindIt()
        {
            string oldReport, template = Template("1", Docx("<owner> for <name>"), out oldReport);
            // The core refuses the generatewordreport operation with code 4; the steps below do
            // the same work without going through the core.
            var fault = Assert.Throws<FaultException<SelvanoException>>(() => service.PerformObjectOperation(session, template, "generatewordreport", ""));
            Assert.Contains("code 4", fault.Message);

            var manager = new Manager();
            manager.Init(service, session, Path.Combine(Core.Folder, "wordreport.log"), template);
            // Gathered before any report is generated, so it names only reports that already
            // existed.
            string removable = manager.GetReportsToRemove();
            foreach (var publisher in manager.GetPublishers())
                Assert.True(manager.Generate(publisher.Value));
            manager.UpdateStatus(true);
            // The old report is removed last, after the two new reports exist.
            manager.RemoveOldReports(removable);
            Assert.Equal(2, Reports(template).Length);
            Assert.DoesNotContain(oldReport, Reports(template));
            Assert.Equal("Alice for Budget", Text(service.GetBinaryData(session, Reports(template)[0], "report", "").Content));
            // The manager writes its progress to the log file passed to Init, including one line
            // for each publisher.
            Assert.Contains("generated for UM.0.2", File.ReadAllText(Path.Combine(Core.Folder, "wordreport.log")));
        }
    }
}
