using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Model;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Generates Word reports from a report template: a PO object with the attributes creator (a user id),
    /// publishers (user ids), publishforeachuser ("1" or "0") and the binary template (a .docx). Each report is a
    /// "wordreport" subobject of the template whose binary "report" is the template with every &lt;attribute&gt;
    /// tag replaced by the template object's value, read in the session given to Init.
    /// </summary>
    public class Manager : IWordReportManager
    {
        private IService service;
        private string sessionId;
        private string logFileName;
        private string templateId;

        public void Init(IService service, string sessionId, string logFileName, string templateId)
        {
            this.service = service;
            this.sessionId = sessionId;
            this.logFileName = logFileName;
            this.templateId = templateId;
        }

        private string Attribute(string objectId, string attribute)
        {
            return service.GetAttributeAsString(sessionId, objectId, attribute, "") ?? "";
        }

        private void WriteLog(string message)
        {
            File.AppendAllText(logFileName, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}{3}", DateTime.Now, templateId, message, Environment.NewLine));
        }

        /// <summary>The creator's logon name and user id.</summary>
        public Tuple<string, string> GetAuthor()
        {
            string creator = Attribute(templateId, "creator");
            return Tuple.Create(Attribute(creator, "name"), creator);
        }

        /// <summary>Each publisher's logon name with its user id.</summary>
        public Dictionary<string, string> GetPublishers()
        {
            return ObjectId.ObjectIdListStringToStringCollection(Attribute(templateId, "publishers")).ToDictionary(id => Attribute(id, "name"), id => id);
        }

        public bool GetIsPublishedForEachUserSeparately()
        {
            return Attribute(templateId, "publishforeachuser") == "1";
        }

        /// <summary>The template's existing reports as XML, or "" when there are none.</summary>
        public string GetReportsToRemove()
        {
            var reports = service.QueryObjectIds(sessionId, "[" + templateId + "].subobjects", "type=\"wordreport\"", "", "").ToList();
            return reports.Count == 0 ? "" : new XElement("reports", reports.Select(id => new XElement("report", new XAttribute("id", id)))).ToString();
        }

        /// <summary>Makes one report for the user; false when it fails.</summary>
        public bool Generate(string publisher)
        {
            try
            {
                WriteLog("Generating report for " + publisher);
                BinaryData template = service.GetBinaryData(sessionId, templateId, "template", "");
                var document = new MemoryStream();
                document.Write(template.Content, 0, template.Content.Length);
                using (WordprocessingDocument word = WordprocessingDocument.Open(document, true))
                {
                    foreach (Paragraph paragraph in word.MainDocumentPart.Document.Body.Descendants<Paragraph>()
                             .Concat(word.MainDocumentPart.HeaderParts.SelectMany(part => part.Header.Descendants<Paragraph>()))
                             .Concat(word.MainDocumentPart.FooterParts.SelectMany(part => part.Footer.Descendants<Paragraph>())))
                    {
                        List<Text> texts = paragraph.Descendants<Text>().ToList();
                        var starts = new List<int> { 0 };  // where each text begins in the paragraph, and its end
                        foreach (Text t in texts)
                            starts.Add(starts[starts.Count - 1] + t.Text.Length);
                        // The value goes into the run where its tag begins; the other runs that the tag spans lose
                        // the tag's text. From the last tag back, so that the offsets of the earlier ones still hold.
                        foreach (Match tag in Regex.Matches(string.Concat(texts.Select(t => t.Text)), "<([^<>]+)>").Cast<Match>().Reverse())
                        {
                            int first = starts.FindIndex(1, end => end > tag.Index) - 1, last = starts.FindIndex(1, end => end >= tag.Index + tag.Length) - 1;
                            string after = texts[last].Text.Substring(tag.Index + tag.Length - starts[last]);
                            for (int i = first + 1; i <= last; i++)
                                texts[i].Text = i == last ? after : "";
                            string before = texts[first].Text.Substring(0, tag.Index - starts[first]);
                            texts[first].Text = before + Attribute(templateId, tag.Groups[1].Value) + (first == last ? after : "");
                        }
                    }
                }
                string reportId = service.CreateObject(sessionId, "PO", "wordreport", Attribute(templateId, "name") + " report", templateId,
                                                       new[] { new[] { "publisher", publisher } }, "");
                service.SetBinaryData(sessionId, reportId, "report", new BinaryData(document.ToArray(), "report.docx",
                                      "application/vnd.openxmlformats-officedocument.wordprocessingml.document"), "");
                WriteLog("Report " + reportId + " generated for " + publisher);
                return true;
            }
            catch (Exception e)
            {
                WriteLog("Report generation failed for " + publisher + ": " + e.Message);
                return false;
            }
        }

        public void UpdateStatus(bool success)
        {
            service.SetAttribute(sessionId, templateId, "status", success ? "generated" : "failed", "");
            WriteLog("Status " + (success ? "generated" : "failed"));
        }

        public void RemoveOldReports(string reportsToRemove)
        {
            foreach (XElement report in XElement.Parse(reportsToRemove).Elements("report"))
            {
                service.DeleteObject(sessionId, (string)report.Attribute("id"), "");
                WriteLog("Removed report " + (string)report.Attribute("id"));
            }
        }
    }
}
