using System;

namespace Selvano.WebServices.Workflow
{
    /// <summary>
    /// Thrown by Manager for an invalid ticket id, workflow id or symbol, or a ticket that already exists.
    /// </summary>
    public class WorkflowException : Exception
    {
        public WorkflowException(string message)
            : base(message)
        {
        }
    }
}
