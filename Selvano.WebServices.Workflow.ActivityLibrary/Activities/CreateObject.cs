/*
 * Workflow activity that creates a new object of a given type and name in a namespace through the
 * workflow manager. It first turns the ClearParents flag into an options entry, lets the workflow
 * context add origin, and joins the parent ids into one comma list. It then returns the manager's
 * reply string as Result.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (CreateObjectDesigner))]
    public sealed class CreateObject : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> NamespaceId
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> TypeName
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> Name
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
            
            // The entry is added only when the flag is true; otherwise Options goes through as the
            // caller supplied it, possibly null.
            if (ClearParents.Get(context))
            {
                Utils.AddOption(ref opts, "ClearParents=true");
            }
            
            // Origin is added last, after any flag entry, and opts is passed by reference.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            var ParentIdsValue = this.ParentIds.Get( context );
            // A null collection becomes an empty string; for example {"p1", "p2"} becomes "p1,p2".
            var ParentIdsStr = (ParentIdsValue != null) ? String.Join(",", ParentIdsValue.ToArray()) : "";

            string ret = manager.CreateObject(context.GetUserId(), 
            NamespaceId.Get( context ), 
            TypeName.Get( context ), 
            Name.Get( context ), 
            ParentIdsStr, 
            AttributeValues.Get( context ), 
            opts );

            // The manager's return value is stored as is.
            Result.Set(context, ret);
        }
    }
}
