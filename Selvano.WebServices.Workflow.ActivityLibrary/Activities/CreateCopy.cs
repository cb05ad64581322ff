/*
 * Workflow activity that copies an object through the workflow manager. Boolean inputs are folded
 * into the free-form options string as key=value entries, and the workflow context then gets its
 * turn to amend the options. The parent id collection is flattened to one comma-separated string
 * before the manager call, and the id string the manager returns becomes the Result output.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (CreateCopyDesigner))]
    public sealed class CreateCopy : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> ObjectId
        {
            get; set;
        }

        public InArgument<ICollection<String>> ParentIds
        {
            get; set;
        }

        public InArgument<bool> ClearParents
        {
            get; set;
        }

        public InArgument<bool> KeepOriginalParents
        {
            get; set;
        }

        public InArgument<bool> Recursive
        {
            get; set;
        }

        public InArgument<IDictionary<String, String>> AttributeValues
        {
            get; set;
        }

        public InArgument<String> Options
        {
            get; set;
        }

        public OutArgument<String> Result
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
            var manager = context.GetWorkflowManager();

            var opts = Options.Get(context);
            
            // Each flag adds its entry only when true. A false or unset flag adds nothing, so any
            // matching entry the caller already put in Options is left as it was.
            if (ClearParents.Get(context))
            {
                Utils.AddOption(ref opts, "ClearParents=true");
            }
            
            if (KeepOriginalParents.Get(context))
            {
                Utils.AddOption(ref opts, "KeepOriginalParents=true");
            }
            
            if (Recursive.Get(context))
            {
                Utils.AddOption(ref opts, "Recursive=true");
            }
            
            // Origin is added after the flags so it works on the fully built options string; opts
            // is passed by reference and may be replaced.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            var ParentIdsValue = this.ParentIds.Get( context );
            // A null collection becomes an empty string; for example {"a", "b"} becomes "a,b".
            var ParentIdsStr = (ParentIdsValue != null) ? String.Join(",", ParentIdsValue.ToArray()) : "";

            string ret = manager.CreateCopy(context.GetUserId(), 
            ObjectId.Get( context ), 
            ParentIdsStr, 
            AttributeValues.Get( context ), 
            opts );

            // Result receives the manager's return value unchanged.
            Result.Set(context, ret);
        }
    }
}
