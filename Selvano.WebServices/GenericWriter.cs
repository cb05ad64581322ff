/*
 * Abstract writer with start and end calls for a document, element and attribute, plus value
 * writes for int, double, DateTime and string; no member has a body here, so derived classes
 * supply all output.
 */
using System;

namespace Selvano.WebServices
{
  
  abstract class GenericWriter
  {
    public abstract void WriteStartDocument();
    public abstract void WriteStartElement(string name);
    public abstract void WriteStartAttribute(string name);
    public abstract void WriteValue(int value);
    public abstract void WriteValue(double value);
    public abstract void WriteValue(DateTime value);
    public abstract void WriteString(string value);
    public abstract void WriteEndAttribute();
    public abstract void WriteEndElement();
    public abstract void WriteEndDocument();
  }
}
