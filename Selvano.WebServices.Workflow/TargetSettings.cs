using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
namespace Selvano.WebServices.Workflow {
    // Serializable container that holds the attributes assigned to each custom style
    /* The serialization format for this container is:
		"StyleName1=Attribute1;StyleName2=Attribute2,Attribute3;StyleName3=Attribute3;"
		Multiple attributes can have the same style assigned, and one attribute can have multiple
	    styles assigned to it */
	public class TargetSettings {
		private const char KeyValueSeparator = '=';
		private const char AttributeAttributeSeparator = ',';
		private const char StyleStyleSeparator = ';';
	
		// Mapping structure of style name to list of attributes with the style assigned to it.
		private Dictionary<string, AttributeStyle> attributeStyles;
	
		// Copy constructor
		public TargetSettings(TargetSettings other) {
			// With nothing to copy, attributeStyles stays null, and every member treats null as
			// having no styles.
			if (other.attributeStyles == null || other.attributeStyles.Count == 0) return;
	
			// Create a deep copy of this object
			attributeStyles = other.attributeStyles.ToDictionary(entry => entry.Key, entry => new AttributeStyle(entry.Value));
		}
	
		// Construct object from a serialized format, ToString() is the other side of this operation
		public TargetSettings(string settings) {
			if (string.IsNullOrEmpty(settings)) return;
			
			// Splitting on ';' leaves an empty last piece after the trailing separator, and Create
			// drops it because it has no '='.
			string[] styles = settings.Split(StyleStyleSeparator);
			foreach (var styleStr in styles) {
				// Create an AttributeStyle based on the new format string
				var style = AttributeStyle.Create(styleStr);
				// Add the newly read AttributeStyle
				if (style != null) {
					if (attributeStyles == null) attributeStyles = new Dictionary<string, AttributeStyle>();
	
					// Add throws on a duplicate style name, so a string that names the same style
					// twice fails to load.
					attributeStyles.Add(style.StyleName, style);
				}
			}
		}
	
		// Serialize object
		public override string ToString() {
			if (attributeStyles == null) return "";

			// Each style writes its own trailing ';', so joining them back to back gives the
			// format the string constructor reads.
			return (attributeStyles.Values.Aggregate("", (current, style) => current + style.ToString()));
		}

		// Helper class that contains list of attributes for a given style
		private class AttributeStyle {
			public string StyleName { get; private set; }
			private readonly List<string> attributes;

			// Copy constructor
			internal AttributeStyle(AttributeStyle other) {
				StyleName = other.StyleName;
				
				attributes = new List<string>(other.attributes);
			}

			private AttributeStyle(string styleName, IEnumerable<string> attributes) {
				StyleName = styleName;

				this.attributes = new List<string>();
				this.attributes.AddRange(attributes);
			}

			// Basic constructor
			public AttributeStyle(string styleName, string attribute) {
				StyleName = styleName;
				attributes = new List<string>() { attribute };
			}

			// Create a deserialized instance, return null if format is invalid. ToString() is the other side of that operation
			public static AttributeStyle Create(string setting) {
				// Split <style-name>=<attributes> into style name & attribute list
				var keyValue = setting.Split(KeyValueSeparator);
				// Anything but exactly one '=' is skipped, including an empty piece or an
				// attribute name that itself holds '='.
				if (keyValue.Length != 2) return null;

				var styleName = keyValue[0];
				var attributeValues = keyValue[1].Split(AttributeAttributeSeparator);
				// Attribute names are trimmed on read, but the style name is kept exactly as
				// written.
				var attributes = attributeValues.Select(attribute => attribute.Trim());
				return new AttributeStyle(styleName, attributes);
			}

			public override string ToString() {
				return string.Format("{0}{1}{2}{3}", StyleName, KeyValueSeparator, string.Join(AttributeAttributeSeparator.ToString(), attributes), StyleStyleSeparator);
			}

			internal void AddAttribute(string attribute) {
				// Keeps each attribute listed only once per style, so adding the same pair twice
				// changes nothing.
				if (HasAttribute(attribute)) return;

				attributes.Add(attribute);
			}

			// Returns true if style still has attributes; false otherwise
			internal bool RemoveAttribute(string attribute) {
				// Returning false lets the owner drop a style once it has no attributes left, so
				// ToString never writes "name=;".
				attributes.Remove(attribute);
				return attributes.Count > 0;
			}

			internal bool HasAttribute(string attribute) {
				return attributes.IndexOf(attribute) >= 0;
			}
		}		

		// Add the style for a specific attribute
		public void AddStyleForAttribute(string attribute, string styleName) {
			AttributeStyle attributeStyle;
			// A new style starts with this one attribute, and an existing one gains it only if it
			// isn't already listed.
			if (attributeStyles != null && attributeStyles.TryGetValue(styleName, out attributeStyle))
				attributeStyle.AddAttribute(attribute);
			else {
				if (attributeStyles == null) attributeStyles = new Dictionary<string, AttributeStyle>();
	
				attributeStyles.Add(styleName, new AttributeStyle(styleName, attribute));
			}
		}

		// Remove the style that was added to this specific attribute so that the style is no longer shown for this attribute
		public void RemoveStyleForAttribute(string attribute, string styleName) {
			if (attributeStyles == null) return;
	
			AttributeStyle attributeStyle;
			if (attributeStyles.TryGetValue(styleName, out attributeStyle)) {
				// If false returned, style is no longer needed
				if (!attributeStyle.RemoveAttribute(attribute))
					attributeStyles.Remove(styleName);
			}
		}

		// Get styles for given attribute
		public IEnumerable<string> GetActiveStylesForAttribute(string attribute) {
			// Empty array for a missing map, so callers can always enumerate the result and never
			// get null.
			return attributeStyles == null ? new string[0] : 
				attributeStyles.Where(style => style.Value.HasAttribute(attribute)).Select(style => style.Key);
		}
	}
}
