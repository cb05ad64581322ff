/*
 * Reads a serialized result tree from a BinaryReader and replays it onto a GenericWriter as
 * elements and attributes, or pulls simple values out of it. The constructor reads a fixed header
 * and an item count, then CreateItem reads a type byte and hands the reader to the matching
 * GenericItem subclass. Each item's constructor reads its label, a chain of attribute items and
 * then its own payload, recursing through CreateItem for nested items, so the stream must be
 * consumed in exactly that order. WriteToWriter emits the header as attributes and then each
 * top-level item, while the As... methods search the items depth-first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.Utils;

namespace Selvano.WebServices
{
	/// <summary>
	/// A result set hierarchy read from binary data.
	/// </summary>
	public class ResultSetHierarchy
	{
		private readonly List<GenericItem> results;
		private readonly int firstIndex;
		private readonly int maxCount;
		private readonly int totalNumberOfResults;

		internal enum ItemType
		{
			Container = 0,
			ValueContainer = 1,
			/// <summary>
			/// Unassigned members continue from the previous value, so Atomic is 2,
			/// AtomicDoubleItem 3, AtomicDateTime 4, AtomicBinary 5 and Attribute 6; these numbers
			/// are the type bytes CreateItem reads, so reordering the members changes how every
			/// stream is read.
			/// </summary>
			Atomic,
			AtomicDoubleItem,
			AtomicDateTime,
			AtomicBinary,
			Attribute
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ResultSetHierarchy()
		{
			results = new List<GenericItem>();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ResultSetHierarchy(BinaryReader binaryReader)
		{
			// The header is five Int32 values read in a fixed order (an unused type, first index,
			// max count, total results, item count); reading one fewer or one more would misalign
			// every item that follows.
			binaryReader.ReadInt32(); // ResultSetType is not used in this
			firstIndex = binaryReader.ReadInt32();
			maxCount = binaryReader.ReadInt32();
			totalNumberOfResults = binaryReader.ReadInt32();
			var c = binaryReader.ReadInt32();
			results = new List<GenericItem>();
			for (var i = 0; i < c; i++)
			{
				var item = CreateItem(binaryReader);
				if (item != null)
				{
					results.Add(item);
				}
			}
		}

		internal static GenericItem CreateItem(BinaryReader br)
		{
			// The cast does not validate the byte, so a value above 6 still reaches the switch,
			// falls to the default branch and throws, with the enum's ToString giving the plain
			// number for such a value.
			var itemType = (ItemType) (br.ReadByte());
			switch (itemType)
			{
				case ItemType.Container:
					return new ContainerItem(br);
				case ItemType.ValueContainer:
					return new ValueContainerItem(br);
				case ItemType.Atomic:
					return new AtomicItem(br);
				case ItemType.AtomicDoubleItem:
					return new AtomicDoubleItem(br);
				case ItemType.AtomicDateTime:
					return new AtomicDateTimeItem(br);
				case ItemType.Attribute:
					return new AttributeItem(br);
				case ItemType.AtomicBinary:
					return new AtomicBinaryItem(br);
				default:
					throw SelvanoException.Make(
						ExceptionSeverity.Error,
						"Unidentified result set object type",
						itemType.ToString()
						);
			}
		}

		/// <summary>
		/// The label of the node acting as the root object of the hierarchy.
		/// </summary>
		public string RootNodeLabel { get; set; }

		/// <summary>
		/// The four header attributes are written before any item, so the writer must already have
		/// an open element to receive them. totalResultsReturned is the number of items actually
		/// kept after reading, not a value taken from the header.
		/// </summary>
		internal void WriteToWriter(GenericWriter writer)
		{
			// Count of results
			writer.WriteStartAttribute("totalResultsReturned");
			writer.WriteValue(results.Count);
			writer.WriteEndAttribute();

			// Max number of results
			writer.WriteStartAttribute("totalResults");
			writer.WriteValue(totalNumberOfResults);
			writer.WriteEndAttribute();

			// First index
			writer.WriteStartAttribute("firstIndex");
			writer.WriteValue(firstIndex);
			writer.WriteEndAttribute();

			// Max count
			writer.WriteStartAttribute("maxCount");
			writer.WriteValue(maxCount);
			writer.WriteEndAttribute();

			for (var i = 0; i < results.Count; i++)
			{
				results[i].WriteToWriter(writer);
			}
		}

		/// <summary>
		/// Gets the item as a binary data result.
		/// </summary>
		/// <returns>Null if the item can not be represented as a binary data object.</returns>
		public BinaryData AsBinaryDataResult()
		{
			// Returns the first non-null binary result among the top-level items in stream order;
			// with no items, or no match, it stays null.
			BinaryData bd = null;
			for (var i = 0; i < results.Count; i++)
			{
				bd = results[i].AsBinaryDataResult();
				if (bd != null)
				{
					break;
				}
			}
			return bd;
		}

		/// <summary>
		/// Gets the item as a string result.
		/// </summary>
		/// <returns>Null if the item can not be represented as a simple string object.</returns>
		public string AsStringResult()
		{
			string str = null;
			for (var i = 0; i < results.Count; i++)
			{
				str = results[i].AsStringResult();
				if (str != null)
				{
					break;
				}
			}
			return str;
		}

		/// <summary>
		/// Gets the item as string dictionary.
		/// </summary>
		/// <returns>
		/// Null if the item can not be represented as a string dictionary.
		/// </returns>
		public IDictionary<string, string> AsStringDictionaryResult()
		{
			IDictionary<string, string> dict = null;
			for (var i = 0; i < results.Count; i++)
			{
				dict = results[i].AsStringDictionaryResult();
				if (dict != null)
				{
					break;
				}
			}
			return dict;
		}

		/// <summary>
		/// Gets the items as a object id collection.
		/// </summary>
		/// <returns>
		/// Empty collection if the hierarchy doesn't contain any object id. Never null.
		/// </returns>
		public IEnumerable<string> AsObjectIdCollectionResult()
		{
			// Runs lazily as an iterator, so nothing is evaluated until the caller enumerates;
			// items whose id lookup gives null or empty are skipped rather than yielded.
			foreach (var resultItem in results)
			{
				var result = resultItem.AsObjectIdResult();
				if (!string.IsNullOrEmpty(result))
				{
					yield return result;
				}
			}
		}

		internal abstract class GenericItem
		{
			/// <summary>
			/// The label comes first on the wire, then the attribute count and that many items,
			/// then (after this constructor returns) the subclass payload. Attributes are linked
			/// into a chain: this.attribute points to the first, the first's attribute field to the
			/// second, and so on.
			/// </summary>
			protected GenericItem(BinaryReader br)
			{
				Label = br.ReadStringFromReader();

				// Attributes.
				GenericItem attr = this;
				var attrCount = br.ReadInt32();
				for (var i = 0; i < attrCount; i++)
				{
					var a = CreateItem(br);
					attr.attribute = a;
					attr = a;
				}

				// These defaults hold until ContainerItem and ValueContainerItem change them after
				// the child has been fully constructed.
				IsInContainer = false;
				IsElementRequired = true;
			}

			internal string Label { get; set; }
			private GenericItem attribute;
			internal bool IsInContainer { get; set; }
			internal bool IsElementRequired { get; set; }

			internal bool HasAttributes()
			{
				return (attribute != null);
			}

			internal virtual bool IsEmpty()
			{
				return false;
			}

			internal virtual bool HasChildElements()
			{
				return false;
			}

			public virtual void WriteToWriter(GenericWriter writer)
			{
				WriteAttributesToWriter(writer);
			}

			/// <summary>
			/// Walks the attribute chain from the first item and lets each one write itself;
			/// callers invoke this right after WriteStartElement and before any child element, so
			/// the attributes land on that element.
			/// </summary>
			protected void WriteAttributesToWriter(GenericWriter writer)
			{
				var item = attribute;
				while (item != null)
				{
					item.WriteAttributeToWriter(writer);
					item = item.attribute;
				}
			}

			public virtual void WriteAttributeToWriter(GenericWriter writer)
			{
				WriteToWriter(writer);
			}

			public virtual BinaryData AsBinaryDataResult()
			{
				return null;
			}

			public virtual string AsStringResult()
			{
				return null;
			}

			public virtual IDictionary<string, string> AsStringDictionaryResult()
			{
				return null;
			}

			/// <summary>
			/// Asks only the first item of the attribute chain; when that is an AtomicItem or
			/// AttributeItem it returns its own value if labelled "id" and does not look at later
			/// attributes.
			/// </summary>
			public virtual string AsObjectIdResult()
			{
				if(attribute != null)
				{
					return attribute.AsObjectIdResult();
				}
				return string.Empty;
			}
		}

		private class AtomicBinaryItem : GenericItem
		{
			protected BinaryData value;

			public AtomicBinaryItem(BinaryReader br)
				: base(br)
			{
				// C# evaluates arguments left to right, so the stream order is the byte array
				// followed by the two strings.
				value = new BinaryData(br.ReadByteArrayFromReader(), br.ReadStringFromReader(), br.ReadStringFromReader());
			}

			public override void WriteToWriter(GenericWriter writer)
			{
				// Binary data in ResultSetHierarchy is in 7BIT format
				string sValue = new string(Encoding.UTF7.GetChars(value.Content));
				if (IsElementRequired)
				{
					writer.WriteStartElement(Label);
					base.WriteToWriter(writer);
				}
				writer.WriteStartAttribute((IsElementRequired) ? "value" : Label);
				writer.WriteString(sValue);
				writer.WriteEndAttribute();
				if (IsElementRequired)
				{
					writer.WriteEndElement();
				}
			}

			public override BinaryData AsBinaryDataResult()
			{
				// GenericItem's implementation returns null, so this always yields the stored
				// value.
				var r = base.AsBinaryDataResult();
				return r ?? value;
			}
		}

		private class AtomicDateTimeItem : GenericItem
		{
			private readonly DateTime value;
			/// <summary>
			/// DateTime(1, 1, 1) is DateTime.MinValue, whose tick count is zero, so this offset
			/// adds nothing to the computed ticks.
			/// </summary>
			private static readonly long TicksSinceTimeStampStart = new DateTime(1, 1, 1).Ticks;

			public AtomicDateTimeItem(BinaryReader br)
				: base(br)
			{
				// The 24L literal makes the day product long; in int arithmetic, days times
				// 86,400,000 milliseconds would overflow once totalDays passed about 24.
				var totalDays = br.ReadInt32();
				var fraction = br.ReadInt32();
				// One millisecond is 10000 ticks. totalDays counts days starting from 1 and fraction
				// counts the milliseconds of that day. For example, totalDays 1 and fraction 500 give
				// 5,000,000 ticks. A result outside the DateTime range throws
				// ArgumentOutOfRangeException.
				var dt = TicksSinceTimeStampStart + (TimeSpan.TicksPerMillisecond * (fraction + ((totalDays - 1) * 24L * 60L * 60 * 1000)));
				value = new DateTime(dt);
			}

			public override void WriteToWriter(GenericWriter writer)
			{
				if (IsElementRequired)
				{
					writer.WriteStartElement(Label);
					base.WriteToWriter(writer);
				}
				writer.WriteStartAttribute((IsElementRequired) ? "value" : Label);
				writer.WriteValue(value);
				writer.WriteEndAttribute();
				if (IsElementRequired)
				{
					writer.WriteEndElement();
				}
			}

			public override string AsStringResult()
			{
				// Formats the stored value with no time-zone suffix, the same form ElementWriter
				// uses when it receives a DateTime.
				return XmlConvert.ToString(value, XmlDateTimeSerializationMode.Unspecified);
			}
		}

		private class AtomicDoubleItem : GenericItem
		{
			private readonly double value;

			public AtomicDoubleItem(BinaryReader br)
				: base(br)
			{
				value = br.ReadDouble();
			}

			public override void WriteToWriter(GenericWriter writer)
			{
				if (IsElementRequired)
				{
					writer.WriteStartElement(Label);
					base.WriteToWriter(writer);
				}
				writer.WriteStartAttribute((IsElementRequired) ? "value" : Label);
				writer.WriteValue(value);
				writer.WriteEndAttribute();
				if (IsElementRequired)
				{
					writer.WriteEndElement();
				}
			}

			public override string AsStringResult()
			{
				// XmlConvert writes the value in invariant XML form, so infinities become "INF" or
				// "-INF" instead of the culture's symbols.
				return XmlConvert.ToString(value);
			}
		}

		internal class AtomicItem : GenericItem
		{
			public AtomicItem(BinaryReader br)
				: base(br)
			{
				Value = br.ReadStringFromReader();
			}

			protected string Value { get; private set; }

			/// <summary>
			/// With IsElementRequired the item becomes its own element, for example Label "name"
			/// and Value "x" give an element name with its attributes and value="x"; otherwise it
			/// only adds an attribute name="x" to the element already open.
			/// </summary>
			public override void WriteToWriter(GenericWriter writer)
			{
				if (IsElementRequired)
				{
					writer.WriteStartElement(Label);
					base.WriteToWriter(writer);
				}
				writer.WriteStartAttribute((IsElementRequired) ? "value" : Label);
				writer.WriteString(Value);
				writer.WriteEndAttribute();
				if (IsElementRequired)
				{
					writer.WriteEndElement();
				}
			}

			public override string AsStringResult()
			{
				return Value;
			}

			/// <summary>
			/// The comparison is ordinal and case-sensitive, so a label "Id" does not count as an
			/// object id.
			/// </summary>
			public override string AsObjectIdResult()
			{
				if (!Label.Equals("id"))
				{
					return string.Empty;
				}
				return Value;
			}
		}

		/// <summary>
		/// Reads exactly like AtomicItem but always writes a single attribute named by its label,
		/// ignoring IsElementRequired and its own attribute chain.
		/// </summary>
		internal class AttributeItem : AtomicItem
		{
			public AttributeItem(BinaryReader br)
				: base(br)
			{
				// No func
			}

			public override void WriteToWriter(GenericWriter writer)
			{
				writer.WriteStartAttribute(Label);
				writer.WriteString(Value);
				writer.WriteEndAttribute();
			}
		}

		internal class ContainerItem : GenericItem
		{
			protected List<GenericItem> Children { get; private set; }

			public ContainerItem(BinaryReader br)
				: base(br)
			{
				Children = new List<GenericItem>();
				var count = br.ReadInt32();
				for (var i = 0; i < count; i++)
				{
					var item = CreateItem(br);
					if (item != null)
					{
						// The flag is set after the child's constructor has run, so during
						// construction every child still sees IsInContainer as false.
						item.IsInContainer = true;
						Children.Add(item);
					}
				}
			}

			internal override bool HasChildElements()
			{
				return Children.Count > 0;
			}

			/// <summary>
			/// A container with no children counts as empty, and leaf items never do, so emptiness
			/// means that no leaf exists anywhere below.
			/// </summary>
			internal override bool IsEmpty()
			{
				foreach (var item in Children)
				{
					if (!item.IsEmpty())
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Children that do not need an element are written in a first pass because they only
			/// add attributes; System.Xml.XmlWriter rejects an attribute once child content has
			/// started, so the element children must come second.
			/// </summary>
			public override void WriteToWriter(GenericWriter writer)
			{
				writer.WriteStartElement(Label);
				base.WriteToWriter(writer);
				for (var i = 0; i < Children.Count; i++)
				{
					var item = Children[i];
					if (!item.IsElementRequired)
					{
						item.WriteToWriter(writer);
					}
				}
				for (var i = 0; i < Children.Count; i++)
				{
					var item = Children[i];
					if (item.IsElementRequired)
					{
						item.WriteToWriter(writer);
					}
				}
				writer.WriteEndElement();
			}

			public override BinaryData AsBinaryDataResult()
			{
				var bd = base.AsBinaryDataResult();
				if (bd != null)
				{
					return bd;
				}
				for (var i = 0; i < Children.Count; i++)
				{
					bd = Children[i].AsBinaryDataResult();
					if (bd != null)
					{
						return bd;
					}
				}
				return bd;
			}

			public override string AsStringResult()
			{
				var str = base.AsStringResult();
				if (str != null)
				{
					return str;
				}
				for (var i = 0; i < Children.Count; i++)
				{
					str = Children[i].AsStringResult();
					if (str != null)
					{
						return str;
					}
				}
				return str;
			}

			/// <summary>
			/// Builds the dictionary from direct children only, keyed by each child's label,
			/// skipping null or empty strings; two children with the same label make Add throw, and
			/// with no usable child the result stays null.
			/// </summary>
			public override IDictionary<string, string> AsStringDictionaryResult()
			{
				var dict = base.AsStringDictionaryResult();
				if (dict != null)
				{
					return dict;
				}

				for (var i = 0; i < Children.Count; i++)
				{
					var s = Children[i].AsStringResult();
					if (!string.IsNullOrEmpty(s))
					{
						if (dict == null)
						{
							dict = new Dictionary<string, string>();
						}
						dict.Add(Children[i].Label, s);
					}
				}

				return dict;
			}

			/// <summary>
			/// Searches depth-first: the first attribute first, then each child in order, returning
			/// the first non-empty id found.
			/// </summary>
			public override string AsObjectIdResult()
			{
				var s = base.AsObjectIdResult();
				if (!string.IsNullOrEmpty(s))
				{
					return s;
				}

				foreach (var child in Children)
				{
					s = child.AsObjectIdResult();
					if (!string.IsNullOrEmpty(s))
					{
						return s;
					}
				}
				return string.Empty;
			}
		}

		internal class ValueContainerItem : ContainerItem
		{
			/// <summary>
			/// Every child takes the container's label. A child needs its own element when it is
			/// empty, has attributes or has children; for example, plain atomic children need none,
			/// so the container stays not required and its parent writes it in the first pass.
			/// </summary>
			public ValueContainerItem(BinaryReader br)
				: base(br)
			{
				var required = false;

				for (var i = 0; i < Children.Count; i++)
				{
					var child = Children[i];
					child.Label = Label;
					child.IsElementRequired = child.IsEmpty() || child.HasAttributes() || child.HasChildElements();
					required |= child.IsElementRequired;
				}

				IsElementRequired = required;
			}

			/// <summary>
			/// Writes no element of its own: a child with attributes, or any child when this
			/// container sits inside a ContainerItem, writes itself directly, and any other child
			/// is wrapped in an attribute named by the label.
			/// </summary>
			public override void WriteToWriter(GenericWriter writer)
			{
				for (var i = 0; i < Children.Count; i++)
				{
					var item = Children[i];
					if (item.HasAttributes() || IsInContainer)
					{
						item.WriteToWriter(writer);
					}
					else
					{
						writer.WriteStartAttribute(Label);
						item.WriteToWriter(writer);
						writer.WriteEndAttribute();
					}
				}
			}
		}
	}
}
