using System;

namespace Selvano.WebServices.Workflow
{
    // Mark this method as a "getter" for an attribute value
    internal sealed class StringValueGetterAttribute : Attribute {
        /// <summary>
        /// Matched exactly, case included, against the attribute name in CommitChanges.
        /// </summary>
        public string AttributeName { get; private set; }

        public StringValueGetterAttribute(string attributeName) {
            AttributeName = attributeName;
        }
    }
}
