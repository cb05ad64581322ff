/*
 * Checks the parts of the service layer that need no loaded core. Malformed queries must be
 * refused while the query is still being parsed. Multipart bodies are parsed into a file part, a
 * null result, or a fault. A hand-written binary result stream is read back as strings, ids and
 * binary data and rendered as XML. The ResultStream helper writes exactly the byte layout that
 * ResultSetHierarchy reads, so each test sets up the stream's contents item by item.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Linq;
using Selvano.WebServices;
using Selvano.WebServices.BaseInterface;
using Xunit;

namespace Selvano.Tests
{
    /// <summary>
    /// What the service layer does without the core: query parsing, multipart uploads and result streams.
    /// </summary>
    public class ServiceLayerTests
    {
        [Theory]
        [InlineData("[PO")]
        [InlineData("[PO].subobjects(")]
        [InlineData("[PO] # x")]
        [InlineData("$a = \"open")]
        public void QueryThatDoesNotParseIsRefusedBeforeAnyCoreCall(string query)
        {
            // No core is loaded here: reaching it would throw DllNotFoundException instead of the fault.
            var fault = Assert.Throws<FaultException<SelvanoException>>(() => Selvano.WebServices.Query.Manager.QueryObjects("s", query, "", "", "", ""));
            // The queries fail in different ways (an unclosed bracket, an open parenthesis, a
            // stray character, an unterminated string), yet all must give the same fault message.
            Assert.Equal("Error parsing query", fault.Message);
        }

        private static Stream Multipart(string body)
        {
            // Multipart lines end in CRLF. Every newline becomes CRLF, including those inside the
            // file content, so "hello\nworld" is expected back as "hello\r\nworld".
            return new MemoryStream(Encoding.UTF8.GetBytes(body.Replace("\n", "\r\n")));
        }

        [Fact]
        public void MultipartFilePartIsReturnedWithNameAndType()
        {
            var data = Utilities.ParseFileFromHttpMultipartStream(Multipart(
                "--XyZ\nContent-Disposition: form-data; name=\"note\"\n\nplain\n--XyZ\n" +
                "Content-Disposition: form-data; name=\"f\"; filename=\"C:\\dir\\a.txt\"\nContent-Type: text/plain; charset=utf-8\n\nhello\nworld\n--XyZ--\n"));
            // Only the last segment of the client's Windows path is kept, and the earlier form
            // field without a filename is skipped.
            Assert.Equal("a.txt", data.FileName);
            // The charset parameter is removed, leaving the bare MIME type.
            Assert.Equal("text/plain", data.MimeType);
            Assert.Equal("hello\r\nworld", Encoding.UTF8.GetString(data.Content));
        }

        [Fact]
        public void MultipartWithoutFileGivesNullAndCutStreamIsRefused()
        {
            // A body without any file part gives null rather than a fault; the REST layer turns
            // that into its own "No file uploaded" reply.
            Assert.Null(Utilities.ParseFileFromHttpMultipartStream(Multipart("--XyZ\nContent-Disposition: form-data; name=\"note\"\n\nplain\n--XyZ--\n")));
            var fault = Assert.Throws<FaultException<SelvanoException>>(() => Utilities.ParseFileFromHttpMultipartStream(
                Multipart("--XyZ\nContent-Disposition: form-data; name=\"f\"; filename=\"a.bin\"\n\nhalf a fi")));
            Assert.Equal("Invalid multipart/form-data request", fault.Message);
        }

        /// <summary>Writes items in the core's result format: a byte type, a label, attributes, then the payload.</summary>
        private class ResultStream
        {
            private readonly MemoryStream stream = new MemoryStream();
            public readonly BinaryWriter Writer;
            public ResultStream(int total, int items)
            {
                Writer = new BinaryWriter(stream);
                // Five int headers. With (5, 2), the XML below expects totalResultsReturned 2,
                // totalResults 5, firstIndex 0 and maxCount 2.
                foreach (int header in new[] { 0, 0, items, total, items })
                    Writer.Write(header);
            }
            /// <summary>
            /// Length in characters, then UTF-16 bytes; Read opens the reader with Encoding.Unicode
            /// to match.
            /// </summary>
            public void Text(string value) { Writer.Write(value.Length); Writer.Write(Encoding.Unicode.GetBytes(value)); }
            public ResultStream Item(byte type, string label, int attributes = 0) { Writer.Write(type); Text(label); Writer.Write(attributes); return this; }
            /// <summary>
            /// An object is an item of type 0 with one attribute, an item of type 6 whose payload
            /// is the id text, and then the count of child items that follow it.
            /// </summary>
            public ResultStream Object(string id, int children) { Item(0, "object", 1).Item(6, "id").Text(id); Writer.Write(children); return this; }
            public ResultStream Atomic(string label, string value) { Item(2, label).Text(value); return this; }
            public ResultSetHierarchy Read() { return new ResultSetHierarchy(new BinaryReader(new MemoryStream(stream.ToArray()), Encoding.Unicode)); }
        }

        [Fact]
        public void ResultStreamIsReadAsStringsIdsAndBinaryAndWrittenAsXml()
        {
            // The first object has 3 children: name, an empty kind, and due. Due is an item of
            // type 4, whose payload is the two ints written next.
            var result = new ResultStream(5, 2).Object("PO.0.12", 3).Atomic("name", "Alpha").Atomic("kind", "").Item(4, "due");
            result.Writer.Write(738900); // days, 1 = 0001-01-01
            // 45,000,000 ms is 12.5 hours, which appears as 12:30:00 in the expected XML.
            result.Writer.Write(45000000); // milliseconds of that day
            // A type 5 binary item is a byte length and the bytes, then a file name and a MIME
            // type, each in Text form.
            result.Object("PO.0.13", 1).Item(5, "file");
            result.Writer.Write(3);
            result.Writer.Write(Encoding.ASCII.GetBytes("abc"));
            result.Text("a.bin");
            result.Text("application/octet-stream");
            var hierarchy = result.Read();

            Assert.Equal("Alpha", hierarchy.AsStringResult());
            // The test expects the empty kind value and the binary file to be left out of the
            // dictionary.
            Assert.Equal(new[] { "name", "due" }, hierarchy.AsStringDictionaryResult().Keys.ToArray());
            Assert.Equal(new[] { "PO.0.12", "PO.0.13" }, hierarchy.AsObjectIdCollectionResult().ToArray());
            Assert.Equal("abc", Encoding.ASCII.GetString(hierarchy.AsBinaryDataResult().Content));
            Assert.Equal("a.bin", hierarchy.AsBinaryDataResult().FileName);

            var document = new XDocument();
            using (var writer = document.CreateWriter())
            {
                var xml = new Selvano.WebServices.XmlWriter(writer);
                xml.WriteStartDocument();
                xml.WriteStartElement("ResultSetHierarchy");
                hierarchy.WriteToWriter(xml);
                xml.WriteEndDocument();
            }
            // Ids become attributes of object elements, and every value, including the binary one
            // as "abc", becomes a value attribute.
            Assert.Equal("<ResultSetHierarchy totalResultsReturned=\"2\" totalResults=\"5\" firstIndex=\"0\" maxCount=\"2\">"
                + "<object id=\"PO.0.12\"><name value=\"Alpha\" /><kind value=\"\" /><due value=\"2024-01-15T12:30:00\" /></object>"
                + "<object id=\"PO.0.13\"><file value=\"abc\" /></object></ResultSetHierarchy>",
                document.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void UnknownItemTypeInResultStreamIsRefused()
        {
            // Type 9 is not a known item type, so reading the stream must fault rather than guess
            // a payload.
            var result = new ResultStream(1, 1).Item(9, "odd");
            Assert.Throws<FaultException<SelvanoException>>(() => result.Read());
        }
    }
}
