/*
 * Indexes workflows by id, by symbol and by each bound type id in three dictionaries that are
 * changed together under lock(this). Add first drops any workflow with the same id from all three
 * indexes, then inserts the new one. Lookups return null when nothing matches. A symbol or type
 * lookup returns the collection held in the index, not a copy.
 */
using System;
using System.Collections.Generic;
using Selvano.Utils;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.WebServices.Workflow
{
    internal class WorkflowCache
    {
        private readonly Dictionary<int, Workflow> workflowsById = new Dictionary<int, Workflow>();
        private readonly Dictionary<string, ICollection<Workflow>> workflowsBySymbol = new Dictionary<string, ICollection<Workflow>>();
        private readonly Dictionary<string, ICollection<Workflow>> workflowsByTypeId = new Dictionary<string, ICollection<Workflow>>();

        internal void Add(Workflow workflow)
        {
            lock (this)
            {
                // Removal uses the old instance's own symbol and types, so if a new version has a
                // different symbol or bindings, the old one still leaves its old buckets.
                Remove(workflow.Id);
                // Without the removal above, Dictionary.Add would throw for an id that is already
                // cached.
                workflowsById.Add(workflow.Id, workflow);
                workflowsBySymbol.CollectionAdd(workflow.Symbol, workflow);
                foreach (String typeId in workflow.BoundToTypes)
                {
                    workflowsByTypeId.CollectionAdd(typeId, workflow);
                }
            }
        }

        private void Remove(Workflow workflow)
        {
            lock (this)
            {
                workflowsById.Remove(workflow.Id);
                workflowsBySymbol.CollectionRemove(workflow.Symbol, workflow);
                foreach (String typeId in workflow.BoundToTypes)
                {
                    workflowsByTypeId.CollectionRemove(typeId, workflow);
                }
            }
        }

        /// <summary>
        /// GetWorkflowById and the private Remove each take the lock, which is re-entrant, so
        /// calling this from Add while holding the lock works.
        /// </summary>
        internal void Remove(int workflowId)
        {
            Workflow oldWorkflow = GetWorkflowById(workflowId);
            if (oldWorkflow != null)
            {
                Remove(oldWorkflow);
            }
        }

        internal Workflow GetWorkflowById(int workflowId)
        {
            lock (this)
            {
                Workflow workflow;
                workflowsById.TryGetValue(workflowId, out workflow);
                return workflow;
            }
        }

        internal ICollection<Workflow> GetWorkflowsBySymbol(string workflowSymbol)
        {
            lock (this)
            {
                ICollection<Workflow> workflows;
                workflowsBySymbol.TryGetValue(workflowSymbol, out workflows);
                return workflows;
            }
        }

        internal IEnumerable<Workflow> GetWorkflowsByTypeId(ObjectId type)
        {
            lock (this)
            {
                ICollection<Workflow> workflows;
                // The key is the ObjectId's string form, which must match the strings stored from
                // BoundToTypes.
                workflowsByTypeId.TryGetValue(type.ToString(), out workflows);
                return workflows;
            }
        }
    }
}
