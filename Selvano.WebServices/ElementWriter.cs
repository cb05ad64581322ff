using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices
{
	/// <summary>
	/// A writer that writes an ResultSet
	/// </summary>
	internal class ElementWriter : GenericWriter
	{
		/// <summary>
		/// The top of the stack is the node that receives the next value or child. The first
		/// element is a ResultSet, its children are ResultObjects, their children are Properties,
		/// and anything deeper is an Element.
		/// </summary>
		private readonly Stack<GenericElement> elementStack;
		/// <summary>
		/// While writingHardCodedAttribute is true, nothing is pushed for the attribute. The value
		/// goes straight onto the current element, and WriteEndAttribute must not pop.
		/// </summary>
		private string writingAttribute;
		private bool writingHardCodedAttribute;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ElementWriter()
		{
			elementStack = new Stack<GenericElement>();
		}

		/// <summary>
		/// The ResultSet that will eventually get created.
		/// It is created when the first element is written.
		/// </summary>
		public ResultSet ResultSet { get; set; }

		/// <summary>
		/// Starts a document.
		/// </summary>
		public override void WriteStartDocument()
		{
			// No function
		}

		/// <summary>
		/// Starts an element.
		/// </summary>
		/// <param name="name">The name of the element.</param>
		public override void WriteStartElement(string name)
		{
			GenericElement e;
			// The first element written becomes the ResultSet itself and has no parent. A null
			// ResultSet is what marks the start of a new tree.
			if (ResultSet == null)
			{
				ResultSet = new ResultSet();
				e = ResultSet;
			}
			else
			{
				var parent = elementStack.Peek();
				if (parent is ResultSet)
				{
					e = new ResultObject();
				}
				else
				{
					if (parent is ResultObject)
					{
						e = new Property();
					}
					else
					{
						e = new Element();
					}
					((ValueElement) e).Name = name;
				}
				parent.AddChildElement(e);
			}
			elementStack.Push(e);
		}

		/// <summary>
		/// Starts an attribute.
		/// </summary>
		/// <param name="name">The name of the attribute.</param>
		public override void WriteStartAttribute(string name)
		{
			// If the parent is a ResultObject, an attribute actually means element
			// An actual attribute means just a hard-coded attribute
			var parent = elementStack.Peek();
			writingAttribute = name;
			// Attributes that the element type declares as hard-coded are stored on the element
			// itself, so no child node is created for them.
			writingHardCodedAttribute = parent.IsHardCodedAttribute(name);
			if (!writingHardCodedAttribute)
			{
				// Under a ResultObject, an ordinary attribute becomes a named Property child
				// rather than an attribute.
				if (parent is ResultObject)
				{
					var elem = new Property { Name = name };
					parent.AddChildElement(elem);
					elementStack.Push(elem);
				}
				else
				{
					var attr = new ValueElement {Name = name};
					((Element)parent).AddAttribute(attr);
					elementStack.Push(attr);
				}
			}
		}

		/// <summary>
		/// Writes an integer to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(int value)
		{
			var curItem = elementStack.Peek();
			if (writingHardCodedAttribute)
			{
				curItem.SetHardCodedAttribute(writingAttribute, value);
			}
			else
			{
				// Without the hard-coded flag, the top of the stack must be a ValueElement that
				// was pushed by WriteStartAttribute or WriteStartElement.
				var item = (ValueElement)curItem;
				item.Value = value.ToString(CultureInfo.InvariantCulture);
				item.ValueType = "int";
			}
		}

		/// <summary>
		/// Writes a double to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(double value)
		{
			var curItem = elementStack.Peek();
			if (writingHardCodedAttribute)
			{
				curItem.SetHardCodedAttribute(writingAttribute, value);
			}
			else
			{
				var item = (ValueElement)curItem;
				item.Value = XmlConvert.ToString(value);
				item.ValueType = "double";
			}
		}

		/// <summary>
		/// Writes a date time to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(DateTime value)
		{
			var curItem = elementStack.Peek();
			if (writingHardCodedAttribute)
			{
				curItem.SetHardCodedAttribute(writingAttribute, value);
			}
			else
			{
				var item = (ValueElement)curItem;
				// Unspecified mode writes the time with no offset, so the value is kept exactly as
				// it was read.
				item.Value = XmlConvert.ToString(value, XmlDateTimeSerializationMode.Unspecified);
				item.ValueType = "dateTime";
			}
		}

		/// <summary>
		/// Writes a string to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteString(string value)
		{
			var curItem = elementStack.Peek();
			if (writingHardCodedAttribute)
			{
				curItem.SetHardCodedAttribute(writingAttribute, value);
			}
			else
			{
				var item = (ValueElement)curItem;
				item.Value = value;
				item.ValueType = "string";
			}
		}

		/// <summary>
		/// Ends the current attribute.
		/// </summary>
		public override void WriteEndAttribute()
		{
			// Pop only when WriteStartAttribute pushed a node. Otherwise clear the flag so that
			// the next WriteValue targets a node again.
			if (writingHardCodedAttribute)
			{
				writingAttribute = string.Empty;
				writingHardCodedAttribute = false;
			}
			else
			{
				elementStack.Pop();
			}
		}

		/// <summary>
		/// Ends the current element.
		/// </summary>
		public override void WriteEndElement()
		{
			elementStack.Pop();
		}

		/// <summary>
		/// Ends the current document.
		/// </summary>
		public override void WriteEndDocument()
		{
		}
	}
}
