/*
 * Ticket holds one workflow ticket: its id, its workflow, its target object, a status dictionary
 * and TargetSettings of per-attribute styles. Changing the status or styles marks an attribute
 * dirty through TransactedObject. The getters tagged with StringValueGetter supply the text saved
 * for each dirty attribute. ProcessWorkflow looks up the ticket's workflow in the manager's cache
 * and hands the ticket to it.
 */
using System.Collections.Generic;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.Workflow {
    // Internal representation of a workflow ticket
    internal class Ticket : TransactedObject {
        /// <summary>
        /// These names are both the dirty-attribute keys and the StringValueGetter names, so each
        /// must match its getter for CommitChanges to find a value.
        /// </summary>
        private const string AttributeStatus = "status";
        private const string AttributeTargetSettings = "targetsettings";

        public int Id { get; private set; }
        public int WorkflowId { get; private set; }
        public string TargetId { get; private set; }

        private readonly TargetSettings targetSettings;

        // Generic status dictionary
        private Dictionary<string, string> status;
        
        // Internal readonly access to status for convenience sake
        internal Dictionary<string, string> Status { get { return status; } }
        
        /// <summary>
        /// Stores the given dictionary itself rather than a copy, then marks status dirty so it is
        /// written now or when the owning transaction commits.
        /// </summary>
        internal void SetStatus(Dictionary<string, string> value, int triggeringUserId) {
            status = value;
            SetDirtyAttribute(AttributeStatus, triggeringUserId);
        }
        
        [StringValueGetter(AttributeStatus)]
        public string GetStatus() {
            return status.ToSELVANOString();
        }

        [StringValueGetter(AttributeTargetSettings)]
        public string GetTargetSettings() {
            return targetSettings.ToString();
        }

        /// <summary>
        /// Builds the full id from the workflow product id and Id; CommitChanges writes to this id,
        /// and event origins are compared with it.
        /// </summary>
        protected override string GetFullId() {
            return ObjectId.GetId(ProductId.Workflow, 0, 0, Id);
        }

        // Copy constructor, protected mutable data members
        internal Ticket(Ticket other) : base(other) {
            // status and targetSettings are copied, so edits on the copy leave the original
            // unchanged; the base copy constructor keeps only the manager, so the copy starts with
            // no dirty attributes and no owner transaction.
            Id = other.Id;
            WorkflowId = other.WorkflowId;
            TargetId = other.TargetId;
            status = new Dictionary<string, string>(other.status);
            targetSettings = new TargetSettings(other.targetSettings);
        }

        // Create a Ticket object based on id
        internal Ticket(Manager manager, int id, int workflowId, string targetId, Dictionary<string, string> status, string targetSettings) : base(manager) {
            Id = id;
            WorkflowId = workflowId;
            TargetId = targetId;
            this.status = status; 
            this.targetSettings = new TargetSettings(targetSettings);
        }

        // Note: has to take a reference to manager, because Manager instance is stored
        //       into WorkflowCache and is thus not guaranteed to always be current
        internal void ProcessWorkflow(int triggeringUserId, Manager manager, string triggerParameter, bool deleteAfterProcessing = false) {
            // If the workflow is not cached, the ticket is deleted only when deleteAfterProcessing
            // is set; otherwise the call does nothing.
            var workflow = manager.WorkflowCache.GetWorkflowById(WorkflowId);
            if (workflow != null)
                workflow.Process(triggeringUserId, manager, this, triggerParameter, deleteAfterProcessing);
            else {
                if (deleteAfterProcessing) Delete(triggeringUserId, manager);
            }
        }

        internal void Delete(int triggeringUserId, Manager manager) {
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Ticket.Delete", string.Format("Deleting ticket: ticketId:{0}, workflowId:{1}, targetId:{2}", FullId, WorkflowId, TargetId));
            // Deletes through the core with the full id and no session id or options; this method
            // does not remove the ticket from TicketCache.
            manager.Core.DeleteObject("", triggeringUserId, FullId, "");
        }

        /// <summary>
        /// The attribute is marked dirty even when the style was already assigned, so a repeated
        /// add still causes a write when no transaction is open.
        /// </summary>
        public void AddStyleForAttribute(int triggeringUserId, string attribute, string styleName) {
            targetSettings.AddStyleForAttribute(attribute, styleName);
            SetDirtyAttribute(AttributeTargetSettings, triggeringUserId);
        }

        public void RemoveStyleForAttribute(int triggeringUserId, string attribute, string styleName) {
            targetSettings.RemoveStyleForAttribute(attribute, styleName);
            SetDirtyAttribute(AttributeTargetSettings, triggeringUserId);
        }

        public IEnumerable<string> GetActiveStylesForAttribute(string attribute) {
            return targetSettings.GetActiveStylesForAttribute(attribute);
        }
    }
}
