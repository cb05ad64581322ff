/*
 * Manager connects the workflow engine to the web service core. Initialize stores the core and its
 * client and subscribes this instance to core events; after that, the core's load and unload
 * callbacks fill WorkflowCache and TicketCache. Object events arrive through OnObjectsChangedEvent
 * and go to HandleObjectsChangedEvent. That method creates automatic tickets for new objects and
 * runs the cached tickets of each created, changed or deleted object through
 * Ticket.ProcessWorkflow. The public IWorkflowManager methods find tickets by parsed id or by
 * object and workflow, and the object-editing methods pass straight to the core with an empty
 * session id.
 */
using System;
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Events;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.Utils;
using Selvano.WebServices.Workflow;

namespace Selvano.WebServices.Workflow {
    public sealed class Manager : IWorkflowManager, IDisposable, IServiceCallback {
        internal TicketCache TicketCache { get; private set; } // thread safe
        internal WorkflowCache WorkflowCache { get; private set; }// thread safe
        /// <summary>
        /// Null until Initialize runs; the core pass-through methods, Ticket.Delete and
        /// TransactedObject.CommitChanges all reach the core through this property.
        /// </summary>
        internal IWebServiceCore Core { get; private set; }
        /// <summary>
        /// Holds the client returned by the core in Initialize; a null client makes Initialize
        /// return false before the event subscription is made.
        /// </summary>
        private IService Client { get; set; }

        /// <summary>
        /// Both caches start empty; in this class they are filled through the OnWorkflowLoaded and
        /// OnWorkflowTicketLoaded callbacks.
        /// </summary>
        public Manager() {
            TicketCache = new TicketCache();
            WorkflowCache = new WorkflowCache();
        }

        /// <summary>
        /// Runs ProcessWorkflow on each ticket cached for objectId except one whose FullId equals
        /// origin, so a ticket that caused the change is not run again by it. With the default
        /// empty origin, only a ticket with an empty FullId would be skipped. A null result from
        /// the cache means the object has no tickets, and nothing happens.
        /// </summary>
        private void TriggerWorkflowsForObject(int triggeringUserId, string objectId, string triggerParameter, string origin = "", bool deleteAfterProcessing = false) {
            // A copy of the cache's tickets for the object, so the cache may change while it is
            // iterated.
            var tickets = TicketCache.GetTicketsForObject(objectId);
            if (tickets == null) return;
            foreach (var ticket in tickets) {
                // Don't trigger event for ticket if the ticket itself triggered the event
                if (ticket.FullId == origin) continue;
                ticket.ProcessWorkflow(triggeringUserId, this, triggerParameter, deleteAfterProcessing);
            }
        }

        // Handle object events, these are handled in SELVANO Process Client also (since workflows are active in both environments)
        private void HandleObjectsChangedEvent(ObjectsChangedEvent data) {
            // Create tickets for objects that match "AutomaticTicketCreation" type ids
            if (data.CreatedObjects != null) {
                // CreatedObjectTypes is read at the same index as CreatedObjects, so it must have
                // at least as many entries; for example, the object at index 2 is matched against
                // the workflows bound to CreatedObjectTypes[2].
                for (var i = 0; i < data.CreatedObjects.Length; ++i) {
                    var objectId = data.CreatedObjects[i];
                    var typeId = data.CreatedObjectTypes[i];

                    // Null when no workflow is bound to this type id, in which case the object is
                    // skipped.
                    var affectedWorkflows = WorkflowCache.GetWorkflowsByTypeId(typeId);
                    if (affectedWorkflows == null) continue;

                    var ticketCreated = false;
                    foreach (var affectedWorkflow in affectedWorkflows) {
                        // Automatically create a ticket for this object if targeted at ticket creation & automatically
                        if (!affectedWorkflow.UseAutomaticTicketCreation) continue;
                        // The ticket is created with no session id and no options; if several
                        // workflows use automatic creation, the object gets one ticket from each.
                        affectedWorkflow.CreateTicketForObject("", data.UserId.Id, this, objectId.ToString());
                        ticketCreated = true;
                    }

                    // Runs only after every automatic ticket for this object exists, and passes no
                    // origin, so the new tickets and any tickets already on the object all receive
                    // "target created".
                    if (ticketCreated) TriggerWorkflowsForObject(data.UserId.Id, objectId.ToString(), "target created");
                }
            }

            // Trigger for changed objects
            if (data.ChangedObjects != null)
                foreach (var objectId in data.ChangedObjects) 
                    TriggerWorkflowsForObject(data.UserId.Id, objectId.ToString(), "target changed", data.Origin);

            // Delete related tickets after processing
            if (data.DeletedObjects != null)
                foreach (var objectId in data.DeletedObjects)
                    TriggerWorkflowsForObject(data.UserId.Id, objectId.ToString(), "target deleted", data.Origin, true);

            // Written once per event after all three groups are handled; if a ticket throws, the
            // remaining objects and this entry are skipped.
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.HandleObjectsChangedEvent",
                String.Format("Exited"));
        }

        #region IWorkflowManager

        // Perform cleanup
        public void Dispose() {
            // Removes this instance from the core's event subscribers; Core is null until
            // Initialize runs, so Dispose depends on Initialize having been called.
            Core.RemoveEventSubscriber(this);
        }


        public bool Initialize(IWebServiceCore service) {
            // Core is stored before the client check, so it stays set even when Initialize returns
            // false.
            Core = service;
            Client = service.GetClient();
            if (Client == null) {
                Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.Initialize", "Unable to get service client due to script manager initialization failure. Workflow functionality has been disabled.", ErrorCode.InvalidInterfaceImplementation);
                return false;
            }
            // The subscription is made only after the client check passes; the core is given this
            // instance as its IServiceCallback, which carries OnObjectsChangedEvent.
            Core.AddEventSubscriber(this);

            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.Initialize", "Initialized");

            return true;
        }

        // Attempt to get client interface
        public IService GetWebServiceClient() { return Client; }

        public IWebServiceCore GetWebServiceCore() { return Core; }

        /// <summary>
        /// Parses the ticket id as a workflow product id and adds the style to the cached ticket,
        /// which saves its target settings at once or when its transaction commits. An id that
        /// parses but has no cached ticket is ignored; only an id that fails to parse throws.
        /// </summary>
        public void AddStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName) {
            int ticketIdInt;
            if (ObjectId.TryParseObjectId(ticketId, out ticketIdInt, ProductId.Workflow)) {
                var ticket = TicketCache.GetTicketById(ticketIdInt);
                if (ticket != null) {
                    ticket.AddStyleForAttribute(triggeringUserId, attribute, styleName);
                    return;
                }
            } else 
                throw new WorkflowException(String.Format("Invalid workflow ticket id: {0}", ticketId));
        }

        /// <summary>
        /// Follows the same lookup rules as AddStyleForAttribute: a well-formed id with no cached
        /// ticket does nothing, and an id that fails to parse throws.
        /// </summary>
        public void RemoveStyleForAttribute(int triggeringUserId, string ticketId, string attribute, string styleName) {
            int ticketIdInt;
            if (ObjectId.TryParseObjectId(ticketId, out ticketIdInt, ProductId.Workflow)) {
                var ticket = TicketCache.GetTicketById(ticketIdInt);
                if (ticket != null) {
                    ticket.RemoveStyleForAttribute(triggeringUserId, attribute, styleName);
                    return;
                }
            } else
                throw new WorkflowException(String.Format("Invalid workflow ticket id: {0}", ticketId));
        }

        /// <summary>
        /// Unlike the add and remove methods, this throws the same invalid-id error both when the
        /// id fails to parse and when no ticket with that id is cached.
        /// </summary>
        public IEnumerable<string> GetActiveStylesForAttribute(string ticketId, string attribute) {
            int ticketIdInt;
            if (ObjectId.TryParseObjectId(ticketId, out ticketIdInt, ProductId.Workflow)) {
                var ticket = TicketCache.GetTicketById(ticketIdInt);
                if (ticket != null) return ticket.GetActiveStylesForAttribute(attribute);
            }

            throw new WorkflowException(String.Format("Invalid workflow ticket id: {0}", ticketId));
        }

        // Get the workflow ticket for the given object. If the ticket is not found, it is optionally created
        public string GetWorkflowTicketForObject(int triggeringUserId, string objectId, string workflowSymbol, bool createIfNotFound) {
            // Only the first workflow enumerated for the symbol is used; if several workflows
            // share a symbol, which one comes first depends on the collection WorkflowCache
            // returns.
            var workflows = WorkflowCache.GetWorkflowsBySymbol(workflowSymbol);
            if (workflows != null && workflows.Count > 0) {
                var workflowEnumerator = workflows.GetEnumerator();
                workflowEnumerator.MoveNext();
                var workflow = workflowEnumerator.Current;
                // An existing ticket of that workflow on the object is returned first; otherwise a
                // ticket is created only when createIfNotFound is set. Unlike in
                // CreateWorkflowTicket, the new ticket is not processed here.
                var ticket = TicketCache.GetTicketForObject(objectId, workflow.Id) ?? (createIfNotFound ? workflow.CreateTicketForObject("", triggeringUserId, this, objectId) : null);
                // An empty string means no ticket exists and none was created; an unknown symbol
                // throws instead.
                return ticket == null ? "" : ticket.FullId;
            }
            throw new WorkflowException(String.Format("Invalid workflow symbol: {0}", workflowSymbol));
        }

        public void SetAttributeValues(int triggeringUserId, string objectId, IDictionary<string, string> values, string options) {
            // The dictionary is converted with ToJaggedArray and written with an empty session id;
            // the pass-through methods below follow the same pattern.
            Core.SetAttributes("", triggeringUserId, objectId, values.ToJaggedArray(), options);
        }

        public string CreateObject(int triggeringUserId, string namespaceId, string objectTypeName, 
                                 string name, string parentIds, IDictionary<string, string> attributes, string options) {
            return Core.CreateObject("", triggeringUserId, namespaceId, objectTypeName, name, parentIds, attributes.ToJaggedArray(), options);
        }

        public string CreateCopy(int triggeringUserId, string objectIds, string parentIds, IDictionary<string, string> attributes, string options) {
            return Core.CreateCopy("", triggeringUserId, objectIds, parentIds, attributes.ToJaggedArray(), options);
        }

        public void DeleteObject(int triggeringUserId, string objectIds, string options) {
            Core.DeleteObject("", triggeringUserId, objectIds, options);
        }

        public void SetBinaryData(int triggeringUserId, string objectIds, 
                                string attribute, BinaryData value, string options) {
            Core.SetBinaryData("", triggeringUserId, objectIds, attribute, value, options);
        }

        public void ModifyReference(int triggeringUserId, string objectIds, 
                                  string referenceAttribute, string targetObjectIds, string options) {
            Core.ModifyReference("", triggeringUserId, objectIds, referenceAttribute, targetObjectIds, options);
        }

        /// <summary>
        /// Allows one ticket per object and workflow, then runs the new ticket once with the
        /// trigger "ticket created". An id that fails to parse and an id with no cached workflow
        /// both end in the same invalid-id exception.
        /// </summary>
        public string CreateWorkflowTicket(string sessionId, int triggeringUserId, string targetId, string workflowIdStr, string options) {
            int workflowId;
            if (ObjectId.TryParseObjectId(workflowIdStr, out workflowId, ProductId.Workflow)) {
                var workflow = WorkflowCache.GetWorkflowById(workflowId);
                if (workflow != null) {
                    
                    // Check whether a ticket for this object already exists
                    if (TicketCache.GetTicketForObject(targetId, workflowId) != null) {
                        // An empty targetId marks a standalone ticket bound to no object, so the
                        // message names only the workflow.
                        var error = string.IsNullOrEmpty(targetId) ?
                            string.Format("Standalone workflow ticket already exists for workflow: {0}", workflowIdStr) :
                            string.Format("Workflow ticket already exists between object {0} and workflow: {1}", targetId, workflowIdStr);
                        throw new WorkflowException(error);
                    }
                    
                    // If user id was not given, resolve it
                    if (triggeringUserId == 0) triggeringUserId = Core.GetUserIdForSessionId(sessionId);

                    // Create the ticket in a transaction and start processing
                    var ticket = workflow.CreateTicketForObject(sessionId, triggeringUserId, this, targetId, options);
                    // Runs with deleteAfterProcessing false and with the user id resolved above,
                    // so a caller's user id of 0 has already been replaced by the session's user.
                    ticket.ProcessWorkflow(triggeringUserId, this, "ticket created",  false); 
                    return ticket.FullId;
                }
            }

            throw new WorkflowException(String.Format("Invalid workflow id: {0}", workflowIdStr));
        }

        /// <summary>
        /// Reports failure by error code instead of throwing: OK after the ticket ran with the
        /// given parameter, ObjectNotFound when no ticket with this id is cached.
        /// </summary>
        public ErrorCode TriggerWorkflow(int triggeringUserId, int ticketId, string parameter) {
            var ticket = TicketCache.GetTicketById(ticketId);
            if (ticket != null) {
                Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.TriggerWorkflow", String.Format("triggeringUserId:{0} ticketId:{1} parameter:{2}", triggeringUserId, ticketId, parameter));
                // deleteAfterProcessing keeps its default of false, so if the ticket's workflow is
                // not cached, the ticket is left in place.
                ticket.ProcessWorkflow(triggeringUserId, this, parameter);

                return ErrorCode.OK;
            } 
            
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.TriggerWorkflow", String.Format("Attempted to trigger inexisting workflow ticket. triggeringUserId:{0} ticketId:{1}", triggeringUserId, ticketId), ErrorCode.InvalidInterfaceImplementation);
            return ErrorCode.ObjectNotFound;
        }

        // IWorkflowManager callback
        public ErrorCode OnWorkflowLoaded(int workflowId, string symbol, int flags, string definition,
                                   string ticketIds, string boundToTypes, string status, string targetSettings) {
                                   
            // The status string is turned into a dictionary with ToStringDictionary before the
            // workflow is cached; ticketIds and boundToTypes go to the Workflow constructor as raw
            // strings.
            WorkflowCache.Add(new Workflow(workflowId, symbol, flags, definition, ticketIds, boundToTypes, status.ToStringDictionary(), targetSettings));

            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.OnWorkflowLoaded", String.Format("workflowId:{0}, ticketIds:{1}, boundToTypes:{2}", workflowId, ticketIds, boundToTypes));
            return ErrorCode.OK;
        }

        // IWorkflowManager callback
        public ErrorCode OnWorkflowUnloaded(int workflowId) {
            // Tickets of the removed workflow stay in TicketCache; Ticket.ProcessWorkflow on them
            // finds no workflow and deletes them only when deleteAfterProcessing is set.
            WorkflowCache.Remove(workflowId);
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.OnWorkflowUnloaded", String.Format("OnWorkflowUnloaded: workflowId:{0}", workflowId));
            return ErrorCode.OK;
        }

        // IWorkflowManager callback
        public ErrorCode OnWorkflowTicketLoaded(int ticketId, int workflowId, string targetId, string status, string targetSettings) {
            // TicketCache.Add drops any cached ticket with the same id first, so loading a ticket
            // again replaces it rather than failing on a duplicate key.
            TicketCache.Add(new Ticket(this, ticketId, workflowId, targetId, status.ToStringDictionary(), targetSettings));

            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.OnWorkflowTicketLoaded", 
                String.Format("OnWorkflowTicketLoaded: ticketId:{0}, workflowId:{1}, targetId:{2}, previousResult:{3}", ticketId, workflowId, targetId, status));

            return ErrorCode.OK;
        }

        // IWorkflowManager callback
        public ErrorCode OnWorkflowTicketUnloaded(int ticketId) {
            // Removing an id that is not cached leaves TicketCache unchanged.
            TicketCache.Remove(ticketId);
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Manager.OnWorkflowTicketUnloaded", String.Format("OnWorkflowUnloaded: ticketId:{0}", ticketId));
            return ErrorCode.OK;
        }
        #endregion

        #region IServiceCallback
        /// <summary>
        /// The event is passed to ExceptionHandlers.QueueWorkItemWithExceptionCatching as a lambda
        /// that captures data, so HandleObjectsChangedEvent runs inside that helper under the given
        /// label rather than directly in this method.
        /// </summary>
        public void OnObjectsChangedEvent(ObjectsChangedEvent data) {
            ExceptionHandlers.QueueWorkItemWithExceptionCatching("Selvano.WebServices.Workflow.Manager.OnObjectsChangedEvent", () => HandleObjectsChangedEvent(data));
        }

        /// <summary>
        /// Attribute value events start no workflow here; only created, changed and deleted objects
        /// do.
        /// </summary>
        public void OnAttributeValueChangedEvent(AttributeValueChangedEvent data) { }
        #endregion
    }
}
