/*
 * TicketCache indexes loaded tickets both by ticket id and by target object id, keeping the two
 * maps in step under a lock on the instance. Add replaces any ticket with the same id. Lookups
 * return one ticket by id, the first ticket of a given workflow on an object, or a copy of an
 * object's ticket list.
 */
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;

namespace Selvano.WebServices.Workflow {
    internal class TicketCache {
        /// <summary>
        /// Several tickets can share one target id, for example tickets from different workflows on
        /// the same object.
        /// </summary>
        private readonly Dictionary<string, ICollection<Ticket>> ticketsByObjectId = new Dictionary<string, ICollection<Ticket>>();
        private readonly Dictionary<int, Ticket> ticketsById = new Dictionary<int, Ticket>();

        internal void Add(Ticket ticket) {
            lock (this) {
                // Remove takes the same lock again, which a monitor allows for the thread that
                // already holds it; without this call, a reloaded id would throw on Add.
                Remove(ticket.Id);
                ticketsById.Add(ticket.Id, ticket);

                ticketsByObjectId.CollectionAdd(ticket.TargetId, ticket);
            }
        }

        // Remove a workflow ticket by id
        internal void Remove(int ticketId) {
            lock (this) {
                // Remove the ticket
                if (ticketsById.ContainsKey(ticketId)) {
                    var ticket = ticketsById[ticketId];
                    ticketsById.Remove(ticketId);

                    ticketsByObjectId.CollectionRemove(ticket.TargetId, ticket);
                }
            }
        }


        // Get the ticket that the given workflow has for this object, if any
        internal Ticket GetTicketForObject(string objectId, int workflowId) {
            lock (this) {
                ICollection<Ticket> tickets;
                ticketsByObjectId.TryGetValue(objectId, out tickets);
                // Returns the first ticket of the given workflow on the object, or null when there
                // is none.
                if (tickets != null)
                    foreach (var ticket in tickets.Where(ticket => ticket.WorkflowId == workflowId)) return ticket;
            }

            return null;
        }

        internal IEnumerable<Ticket> GetTicketsForObject(string objectId) {
            lock (this) {
                ICollection<Ticket> tickets;
                ticketsByObjectId.TryGetValue(objectId, out tickets);
                // Gives back a copy, so callers that enumerate it outside the lock don't overlap
                // with Add or Remove.
                return tickets == null ? null : tickets.ToList();
            }
        }


        public Ticket GetTicketById(int ticketId) {
            lock (this) {
                Ticket ticket;
                ticketsById.TryGetValue(ticketId, out ticket);
                return ticket;
            }
        }
    }
}
