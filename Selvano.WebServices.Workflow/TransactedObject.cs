/*
 * TransactedObject keeps the names of changed attributes until they are saved through the core.
 * With no OwnerTransaction each change is written at once; with one, the changes wait for
 * CommitChanges or RollbackChanges. Values are read by reflection from the subclass's public
 * methods tagged with StringValueGetter, and each write adds an Origin option holding the object's
 * full id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.Workflow {
    internal abstract class TransactedObject {
        /// <summary>
        /// Null when nothing is pending; the set merges repeated marks of one attribute into a
        /// single write.
        /// </summary>
        private HashSet<string> dirtyAttributes;
        private readonly Manager manager;
        
        protected abstract string GetFullId();
        public string FullId { get { return GetFullId(); } }

        internal WorkflowContext OwnerTransaction { get; set; } // null if none


        protected TransactedObject(Manager manager) { this.manager = manager; }
        protected TransactedObject(TransactedObject other) {manager = other.manager;}
            
        protected void SetDirtyAttribute(string attribute, int triggeringUserId) {
            if (dirtyAttributes == null) dirtyAttributes = new HashSet<string>();
            
            dirtyAttributes.Add(attribute);

            // No current transaction, write now
            if (OwnerTransaction == null)
                CommitChanges(triggeringUserId);
        }

        // Modified object attributes are only saved when transaction is committed
        private string GetAttributeValue(string attribute) {
            var type = GetType();
            foreach (var method in type.GetMethods()) {
                foreach (StringValueGetterAttribute customAttribute in method.GetCustomAttributes(typeof(StringValueGetterAttribute), true)) {
                    if (!customAttribute.AttributeName.Equals(attribute)) continue;
                    // The getter is called with no arguments; a getter that returns a non-string
                    // gives null, which CommitChanges writes as an empty string.
                    var attributeValue = method.Invoke(this, null) as string;
                    return attributeValue;
                }
            }

            return null;
        }

        internal void CommitChanges(int triggeringUserId) {
            if (dirtyAttributes == null) return;
            
            // Collect dirty attribute values
            var i = 0;
            // Each row is a name and value pair; with status and targetsettings both dirty, the
            // array has two rows, such as {"status", value of GetStatus()}.
            var attributes = new string[dirtyAttributes.Count][];
            foreach (var attribute in dirtyAttributes)
                attributes[i++] = new[] {attribute, GetAttributeValue(attribute) ?? ""};
            
            var options = ""; 
            AddOriginToOptions(ref options);
            manager.Core.SetAttributes("", triggeringUserId, GetFullId(), attributes, options);
            // Cleared only after SetAttributes returns, so if it throws, the dirty names remain
            // for a later commit or rollback.
            dirtyAttributes = null;
        }

        internal void RollbackChanges() {
            dirtyAttributes = null;
        }

        public void AddOriginToOptions(ref string options) {
            // An empty options string becomes "Origin=<FullId>", and "a=1" becomes
            // "a=1,Origin=<FullId>".
            options = (string.IsNullOrEmpty(options) ? "" : options + ",") + "Origin=" + FullId;
        }
    }
}
