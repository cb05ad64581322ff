/*
 * Holds one workflow's XAML definition and settings, creates tickets for it and runs the
 * definition against a ticket. CreateTicketForObject asks the core service to create a ticket
 * object, wraps the returned id in a Ticket and registers it in the manager's ticket cache.
 * Process queues a work item that locks this instance, parses the definition once into
 * cachedActivity, invokes it with the ticket's data and saves the status it returns. Deleting the
 * ticket, when requested, happens after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Activities.XamlIntegration;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.Utils;
using System.Activities;

namespace Selvano.WebServices.Workflow
{
    internal class Workflow
    {
        /// <summary>
        /// Bit tested in the flags passed to the constructor, e.g. flags 3 gives 3 &amp; 1 == 1, so
        /// true, while flags 2 gives false.
        /// </summary>
        public const int FLAG_USE_AUTOMATIC_TICKET_CREATION = 1;

        private readonly TargetSettings targetSettings;
        private readonly Dictionary<string, string> status;

        public int Id { get; private set; }
        public string Symbol { get; private set; }
        private string Definition { get; set; }
        private string TicketIds { get; set; }
        public IEnumerable<string> BoundToTypes { get; private set; }
        internal bool UseAutomaticTicketCreation { get; private set; }
        private string FullId { get { return new ObjectId(BaseInterface.ProductId.DJINNI_CORE, 0, 0, Id).ToString(); } }
        /// <summary>
        /// Parsed definition shared by every Process call on this instance; a failed parse leaves
        /// it null, so the next run tries again.
        /// </summary>
        private Activity cachedActivity;

        internal Workflow(int id, string symbol, int flags, string definition, string ticketIds, string boundToTypes, Dictionary<string, string> status, string targetSettings)
        {
            this.Id = id;
            this.Symbol = symbol;
            this.UseAutomaticTicketCreation = (flags & FLAG_USE_AUTOMATIC_TICKET_CREATION) == FLAG_USE_AUTOMATIC_TICKET_CREATION;
            this.Definition = definition;
            this.TicketIds = ticketIds;
            // These type ids are the keys WorkflowCache uses to find workflows bound to a type.
            this.BoundToTypes = ObjectId.ObjectIdListStringToStringCollection(boundToTypes);

            this.status = status;
            this.targetSettings = new TargetSettings(targetSettings);
        }

        internal Ticket CreateTicketForObject(string sessionId, int triggeringUserId, Manager manager, string objectId, string options = null)
        {
            string[][] param = {
                new string[] { "target", objectId },
                new string[] { "targetsettings", targetSettings.ToString() },
                new string[] { "workflow", this.Id.ToString() }
            };

            // ClearParents=true always comes first, so options "A=1" become
            // "ClearParents=true,A=1", and null or empty becomes just "ClearParents=true".
            options = "ClearParents=true" + (string.IsNullOrEmpty(options) ? "" : ("," + options));

            // With no target the name is "<FullId> ticket", otherwise "<FullId> ticket for
            // <objectId>".
            string fullname = string.IsNullOrEmpty(objectId) ? string.Format("{0} ticket", FullId) : string.Format("{0} ticket for {1}", FullId, objectId);
            string newTicketFullId = manager.Core.CreateObject(sessionId, triggeringUserId, "PO", "workflowticket", fullname, "", param, options);

            // Only the numeric Id part of the full id returned by CreateObject is kept for the
            // Ticket.
            int newTicketId = new ObjectId(newTicketFullId).Id;
            Log.WriteLogEntry("Selvano.WebServices.Workflow.Workflow.CreateTicketForObject", string.Format("ticketId:{0}, workflowId:{1}, objectId:{2}", newTicketId, this.Id, objectId));

            // The ticket receives its own dictionary built from this workflow's status, so later
            // changes to the ticket's status leave the workflow's defaults untouched.
            Ticket ret = new Ticket(manager, newTicketId, this.Id, objectId, new Dictionary<string, string>(this.status), targetSettings.ToString());
            manager.TicketCache.Add(ret);
            return ret;
        }

        internal void Process(int triggeringUserId, Manager manager, Ticket ticket, string triggerParameter, bool deleteTicketAfterProcessing)
        {
            // Returning here also skips the deletion requested by deleteTicketAfterProcessing.
            if (string.IsNullOrEmpty(Definition)) // fail silently if definition is not set.
            {
                return;
            }
            ticket = new Ticket(ticket); // Last-minute detachment of shared ticket

            //
            // Ticket.Delete does a non-cached, possibly long-lived database request to find its settings.
            //
            ExceptionHandlers.QueueWorkItemWithExceptionCatching("Selvano.WebServices.Workflow.Workflow.Process", () =>
            {
                lock (this) /* To avoid concurrency for the same workflow, but still enable multiple workflows to be processed at the same time. */
                {
                    Log.WriteLogEntry("Selvano.WebServices.Workflow.Workflow.Process", string.Format("Invoking workflow {0} using ticket {1} for target object {2}. Triggering user={3}  parameter={4}.", Id, ticket.Id, ticket.TargetId, ObjectId.GetId(ProductId.DJINNI_COREPRO, 0, 0, triggeringUserId), triggerParameter));

                    // The context commits changes when the ticket is kept and rolls them back when
                    // it is about to be deleted; it is disposed at the end of this block, still
                    // inside the lock.
                    using (WorkflowContext context = new WorkflowContext(triggeringUserId, manager, ticket, !deleteTicketAfterProcessing))
                    {
                        // Starts as the ticket's current status, so if parsing failed, the error
                        // entries written below are what gets saved.
                        Dictionary<string, string> newTicketStatus = ticket.Status;
                        if (cachedActivity == null)
                        {
                            using (StringReader reader = new StringReader(Definition))
                            {
                                try
                                {
                                    cachedActivity = ActivityXamlServices.Load(reader);
                                }
                                catch (Exception ex)
                                {
                                    // Parse errors go into the ticket's status; cachedActivity
                                    // stays null and no invocation happens.
                                    ticket.Status["ErrorType"] = ex.GetType().FullName;
                                    ticket.Status["ErrorMessage"] = ex.Message;
                                }
                            }
                        }
                        if (cachedActivity != null)
                        {
                            try
                            {
                                // These keys are matched by name to the activity's arguments, and
                                // Status is expected back as an output.
                                Dictionary<string, object> arguments = new Dictionary<string, object>
                                    {
                                        { "Context", context },
                                        { "TicketId", ticket.FullId },
                                        { "ObjectId", ticket.TargetId },
                                        { "TriggerParameter", triggerParameter },
                                        { "Status", ticket.Status },
                                        { "UserId", ObjectId.GetId(ProductId.DJINNI_COREPRO, 0, 0, triggeringUserId) }
                                    };
                                IDictionary<string, object> invocationReturnValue = WorkflowInvoker.Invoke(cachedActivity, arguments);
                                // The as cast yields null when the returned Status is not a
                                // Dictionary<string, string>; the check below then skips the
                                // cleanup.
                                newTicketStatus = invocationReturnValue["Status"] as Dictionary<string, string>;
                                if (newTicketStatus != null)
                                {
                                    // A successful run clears error entries left by an earlier
                                    // failed run.
                                    newTicketStatus.Remove("ErrorType");
                                    newTicketStatus.Remove("ErrorMessage");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the activity is recorded in the status that
                                // is saved below, instead of escaping the work item.
                                newTicketStatus["ErrorType"] = ex.GetType().FullName;
                                newTicketStatus["ErrorMessage"] = ex.Message;
                            }
                        }
                        ticket.SetStatus(newTicketStatus, triggeringUserId);
                        if (newTicketStatus != null)
                        {
                            string newTicketStatusValue;
                            // TryGetValue leaves the value null when there is no CurrentStatus
                            // entry, so the log line shows it empty.
                            newTicketStatus.TryGetValue("CurrentStatus", out newTicketStatusValue);
                            Log.WriteLogEntry("Selvano.WebServices.Workflow.Workflow.Process", string.Format("Invocation finished. New status: {0}", newTicketStatusValue));
                        }
                    }
                }
                // Runs outside the lock, so the possibly slow deletion request does not block
                // other runs of this workflow.
                if (deleteTicketAfterProcessing)
                {
                    ticket.Delete(triggeringUserId, manager);
                }
            });
        }
    }
}
