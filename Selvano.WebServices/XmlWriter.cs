using System;
using System.Xml;

namespace Selvano.WebServices
{
	/// <summary>
	/// A writer that wraps System.Xml.XmlWriter
	/// </summary>
	internal class XmlWriter : GenericWriter
	{
		/// <summary>
		/// Every call is forwarded unchanged. This field is null after WriteEndDocument, so any
		/// later call throws NullReferenceException.
		/// </summary>
		private System.Xml.XmlWriter xmlWriter;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="xmlWriter">The System.Xml.XmlWriter to which the actual action is passed</param>
		public XmlWriter(System.Xml.XmlWriter xmlWriter)
		{
			this.xmlWriter = xmlWriter;
		}

		/// <summary>
		/// Starts a document.
		/// </summary>
		public override void WriteStartDocument()
		{
			xmlWriter.WriteStartDocument();
		}

		/// <summary>
		/// Starts an element.
		/// </summary>
		/// <param name="name">The name of the element.</param>
		public override void WriteStartElement(string name)
		{
			xmlWriter.WriteStartElement(name);
		}

		/// <summary>
		/// Starts an attribute.
		/// </summary>
		/// <param name="name">The name of the attribute.</param>
		public override void WriteStartAttribute(string name)
		{
			xmlWriter.WriteStartAttribute(name);
		}

		/// <summary>
		/// Writes an integer to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(int value)
		{
			xmlWriter.WriteValue(value);
		}

		/// <summary>
		/// Writes a double to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(double value)
		{
			xmlWriter.WriteValue(value);
		}

		/// <summary>
		/// Writes a date time to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteValue(DateTime value)
		{
			xmlWriter.WriteValue(value);
		}

		/// <summary>
		/// Writes a string to the attribute or element.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public override void WriteString(string value)
		{
			xmlWriter.WriteString(value);
		}

		/// <summary>
		/// Ends the current attribute.
		/// </summary>
		public override void WriteEndAttribute()
		{
			xmlWriter.WriteEndAttribute();
		}

		/// <summary>
		/// Ends the current element.
		/// </summary>
		public override void WriteEndElement()
		{
			xmlWriter.WriteEndElement();
		}

		/// <summary>
		/// Ends the current document and releases the wrapped writer.
		/// </summary>
		public override void WriteEndDocument()
		{
			xmlWriter.WriteEndDocument();
			// Dropping the reference ends this wrapper's use of the writer. The wrapped writer is
			// not disposed or flushed here, so its owner still has to close it.
			xmlWriter = null;
		}
	}
}
