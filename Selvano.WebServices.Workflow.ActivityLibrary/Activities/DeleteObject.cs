/*
 * Workflow activity that deletes an object through the workflow manager, optionally recursively.
 * The Recursive flag becomes an options entry, origin is added, and the object id is sent with the
 * context's user id; nothing is returned.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (DeleteObjectDesigner))]
    public sealed class DeleteObject : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> ObjectId
        {
            get; set;
        }

        public InArgument<bool> Recursive
        {
            get; set;
        }

        public InArgument<String> Options
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
            var opts = Options.Get(context);
            
            // A false or unset flag adds no entry.
            if (Recursive.Get(context))
            {
                Utils.AddOption(ref opts, "Recursive=true");
            }
            
            // The options are finished before the manager is fetched and called, so the delete
            // sees the flag and the origin.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            var manager = context.GetWorkflowManager();

            manager.DeleteObject(context.GetUserId(), 
            ObjectId.Get( context ), 
            opts);
        }
    }
}
