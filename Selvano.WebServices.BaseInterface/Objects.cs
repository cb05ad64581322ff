/*
 * Defines the data contract types the service returns: BinaryData for file content, a tree of
 * GenericElement nodes for query results, and ObjectId for the textual object ids. Each named
 * value is offered to a tree node through IsHardCodedAttribute and SetHardCodedAttribute. A node
 * that claims the name stores the value in its own typed property, converted by ToText or
 * Convert.ToInt32; the base class claims none. ObjectId parses text into five numbers, and
 * ToString turns any id back into one canonical text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Selvano.WebServices.BaseInterface.Objects
{
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class BinaryData
    {
        /// <summary>
        /// There is no parameterless constructor. The data contract serializer does not run
        /// constructors when it deserializes, so this does not stop BinaryData from being received.
        /// </summary>
        public BinaryData(byte[] content, string fileName, string mimeType)
        {
            Content = content;
            FileName = fileName;
            MimeType = mimeType;
        }

        [DataMember] public byte[] Content { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string MimeType { get; set; }
    }

    /// <summary>
    /// A node of the result tree that ElementWriter builds: ResultSet, its ResultObjects, their Properties and Elements.
    /// Hard-coded attributes are stored on the node itself instead of as child nodes.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    [KnownType(typeof(ResultSet)), KnownType(typeof(ResultObject)), KnownType(typeof(ValueElement)), KnownType(typeof(Element)), KnownType(typeof(Property))]
    public abstract class GenericElement
    {
        /// <summary>
        /// Stays null until the first AddChildElement, so readers must handle a node with no list
        /// at all.
        /// </summary>
        [DataMember] public List<GenericElement> ChildElements { get; set; }

        public void AddChildElement(GenericElement child)
        {
            if (ChildElements == null)
                ChildElements = new List<GenericElement>();
            ChildElements.Add(child);
        }

        /// <summary>
        /// By default the base claims no name and SetHardCodedAttribute ignores its value. Only the
        /// names a subclass tests for below are stored on the node.
        /// </summary>
        public virtual bool IsHardCodedAttribute(string name)
        {
            return false;
        }

        public virtual void SetHardCodedAttribute(string name, object value)
        {
        }

        protected static string ToText(object value)
        {
            // Converts with the invariant culture, so 1.5m becomes "1.5" in every locale and null
            // becomes an empty string. A DateTime is written in XML date-time form with no
            // time-zone suffix.
            return value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ValueElement : GenericElement
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Value { get; set; }
        [DataMember] public string ValueType { get; set; }

        public override bool IsHardCodedAttribute(string name)
        {
            // The comparison is ordinal and case-sensitive, so "Value" is not claimed.
            return name == "value";
        }

        public override void SetHardCodedAttribute(string name, object value)
        {
            if (name == "value")
                Value = ToText(value);
        }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class Element : ValueElement
    {
        /// <summary>
        /// Null until the first AddAttribute, like ChildElements.
        /// </summary>
        [DataMember] public List<ValueElement> Attributes { get; set; }

        public void AddAttribute(ValueElement attribute)
        {
            if (Attributes == null)
                Attributes = new List<ValueElement>();
            Attributes.Add(attribute);
        }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class Property : Element
    {
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ResultSet : GenericElement
    {
        [DataMember] public int TotalResultsReturned { get; set; }
        [DataMember] public int TotalResults { get; set; }
        [DataMember] public int FirstIndex { get; set; }
        [DataMember] public int MaxCount { get; set; }

        public override bool IsHardCodedAttribute(string name)
        {
            return name == "totalResultsReturned" || name == "totalResults" || name == "firstIndex" || name == "maxCount";
        }

        public override void SetHardCodedAttribute(string name, object value)
        {
            // Conversion happens before the switch, so a non-numeric value throws FormatException
            // even for a name the switch ignores. Null converts to 0, and "25" converts to 25.
            int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            switch (name)
            {
                case "totalResultsReturned": TotalResultsReturned = number; break;
                case "totalResults": TotalResults = number; break;
                case "firstIndex": FirstIndex = number; break;
                case "maxCount": MaxCount = number; break;
            }
        }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ResultObject : GenericElement
    {
        [DataMember] public string Id { get; set; }

        public override bool IsHardCodedAttribute(string name)
        {
            return name == "id";
        }

        public override void SetHardCodedAttribute(string name, object value)
        {
            if (name == "id")
                Id = ToText(value);
        }
    }

    /// <summary>
    /// An object id, as text <c>P.m[:s][.o[.sub]]</c>: product code, model, submodel, object and subobject.
    /// Equal ids give equal text: <c>P.m</c>, then <c>:s</c> if s is not 0, <c>.o</c> if o or sub is not 0, <c>.sub</c> if sub is not 0.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ObjectId
    {
        private static readonly Dictionary<ProductId, string> ProductCodes = new Dictionary<ProductId, string>
        {
            { ProductId.PO, "PO" }, { ProductId.UM, "UM" }, { ProductId.SC, "SC" }
        };

        /// <summary>
        /// Allows optional brackets and surrounding spaces. For example, "[ po.3:2.17 ]" gives
        /// group 1 "po", model 3, submodel 2 and object 17, with group 5 empty.
        /// </summary>
        private static readonly Regex IdPattern = new Regex(@"^\s*\[?\s*([A-Za-z_]+)(?:\.(\d+)(?::(\d+))?(?:\.(\d+)(?:\.(\d+))?)?)?\s*\]?\s*$");

        public ObjectId(ProductId product, int modelId, int subModelId, int objectId, int subObjectId = 0)
        {
            Product = product;
            ModelId = modelId;
            SubModelId = subModelId;
            Id = objectId;
            SubObjectId = subObjectId;
        }

        /// <summary>
        /// Parses the text form; throws FormatException on anything else.
        /// </summary>
        public ObjectId(string fullId)
        {
            Match match = IdPattern.Match(fullId ?? "");
            ProductId product;
            // Enum.TryParse ignores case and accepts alias names, so "workflow.5.9" parses to PO
            // and prints as "PO.5.9".
            if (!match.Success || !Enum.TryParse(match.Groups[1].Value, true, out product) || !Enum.IsDefined(typeof(ProductId), product))
                throw new FormatException("Invalid object id: " + fullId);
            // A group that did not match reads as 0. So "SC.7" is model 7 with submodel, object
            // and subobject 0, and a bare "UM" is UM model 0.
            Func<int, int> number = group => match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
            Product = product;
            ModelId = number(2);
            SubModelId = number(3);
            Id = number(4);
            SubObjectId = number(5);
        }

        [DataMember] public ProductId Product { get; private set; }
        [DataMember] public int ModelId { get; private set; }
        [DataMember] public int SubModelId { get; private set; }
        [DataMember] public int Id { get; private set; }
        [DataMember] public int SubObjectId { get; private set; }

        public override string ToString()
        {
            // ProductCodes covers only PO, UM and SC, so an id built through the numeric
            // constructor with any other ProductId value throws KeyNotFoundException here. For
            // example, (PO, 4, 0, 0, 2) gives "PO.4.0.2" and (SC, 4, 1, 0, 0) gives "SC.4:1".
            string text = ProductCodes[Product] + "." + ModelId.ToString(CultureInfo.InvariantCulture);
            if (SubModelId != 0)
                text += ":" + SubModelId.ToString(CultureInfo.InvariantCulture);
            if (Id != 0 || SubObjectId != 0)
                text += "." + Id.ToString(CultureInfo.InvariantCulture);
            if (SubObjectId != 0)
                text += "." + SubObjectId.ToString(CultureInfo.InvariantCulture);
            return text;
        }

        public static string GetId(ProductId product, int modelId, int subModelId, int objectId)
        {
            return new ObjectId(product, modelId, subModelId, objectId).ToString();
        }

        /// <summary>
        /// False for text that does not parse or names another product; otherwise the object number.
        /// </summary>
        public static bool TryParseObjectId(string fullId, out int objectId, ProductId expectedProduct)
        {
            // objectId is 0 whenever the result is false. On success only the object number is
            // returned; the model, submodel and subobject are dropped. Because aliases share
            // values, expecting ProductId.Workflow accepts PO ids.
            objectId = 0;
            try
            {
                ObjectId id = new ObjectId(fullId);
                if (id.Product != expectedProduct)
                    return false;
                objectId = id.Id;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The ids of a comma-separated list, each in its canonical text; empty items are skipped.
        /// </summary>
        public static IEnumerable<string> ObjectIdListStringToStringCollection(string list)
        {
            // ToList parses at once, so one malformed item throws FormatException from this call
            // and no partial list is returned. For example, "PO.1.5, ,workflow.1.6" gives "PO.1.5"
            // and "PO.1.6", and null gives an empty list.
            return (list ?? "").Split(',').Where(item => item.Trim().Length > 0).Select(item => new ObjectId(item).ToString()).ToList();
        }
    }
}
