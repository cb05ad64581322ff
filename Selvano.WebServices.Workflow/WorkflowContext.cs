/*
 * Acts as the transaction scope for one workflow run and is exposed to activities as
 * IWorkflowContext. Objects bound to it, starting with the ticket, become owned by it. Dispose
 * then either commits all of them as the triggering user or rolls them all back, depending on the
 * flag fixed at construction.
 */
using System;
using System.Collections.Generic;

using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

using Log = Selvano.Utils.Log;

namespace Selvano.WebServices.Workflow
{
    internal class WorkflowContext : IWorkflowContext, IDisposable
    {
        /// <summary>
        /// A set, so an object bound twice is still committed or rolled back only once.
        /// </summary>
        private readonly HashSet<TransactedObject> owned = new HashSet<TransactedObject>();
        private readonly Manager manager;
        private readonly bool commitOnDispose;

        int TriggeringUserId { get; set; }
        Ticket Ticket { get; set; }

        public WorkflowContext(int triggeringUserId, Manager manager, Ticket ticket, bool commitOnDispose)
        {
            this.manager = manager;
            this.TriggeringUserId = triggeringUserId;
            this.Ticket = ticket;
            Bind(ticket);
            this.commitOnDispose = commitOnDispose;
        }

        private void Bind(TransactedObject transactedObject)
        {
            owned.Add(transactedObject);
            // Makes this context the owner that the object's changes are attributed to until
            // Dispose.
            transactedObject.OwnerTransaction = this;
        }

        public IWorkflowManager GetManager()
        {
            return manager;
        }

        public int GetUserId()
        {
            return TriggeringUserId;
        }

        public string GetTicketId()
        {
            return Ticket.FullId;
        }

        public void AddOriginToOptions(ref string options)
        {
            Ticket.AddOriginToOptions(ref options);
        }

        public void Dispose()
        {
            // Workflow.Process passes true only when the ticket will not be deleted afterwards.
            if (commitOnDispose)
            {
                foreach (TransactedObject item in owned)
                {
                    item.CommitChanges(TriggeringUserId);
                }
            }
            else
            {
                foreach (TransactedObject item in owned)
                {
                    item.RollbackChanges();
                }
            }
        }
    }
}
