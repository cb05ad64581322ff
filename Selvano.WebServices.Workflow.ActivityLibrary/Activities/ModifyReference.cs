/*
 * Workflow activity that adds or removes references from one object's reference attribute to a set
 * of target objects. The AddReference flag chooses which options entry is written, origin is
 * added, and the targets are joined into a comma list. The workflow manager then makes the change,
 * and no output is returned.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (ModifyReferenceDesigner))]
    public sealed class ModifyReference : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> ObjectId
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> ReferenceAttribute
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<ICollection<String>> TargetObjectIds
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<bool> AddReference
        {
            get; set;
        }

        public InArgument<String> Options
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
            var manager = context.GetWorkflowManager();

            var opts = Options.Get(context);
            
            // Exactly one of the two entries is appended on each run: true gives
            // "AddReference=true" and false gives "RemoveReference=true".
            Utils.AddOption(ref opts, AddReference.Get(context) ? "AddReference=true" : "RemoveReference=true");
            
            // Origin is added after the add or remove entry, on the finished options string.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            var TargetObjectIdsValue = TargetObjectIds.Get( context );
            // Targets {"x", "y", "z"} become "x,y,z"; an empty collection gives an empty string.
            var TargetObjectIdsStr = String.Join(",", TargetObjectIdsValue.ToArray());

            manager.ModifyReference(context.GetUserId(), 
            ObjectId.Get( context ), 
            ReferenceAttribute.Get( context ), 
            TargetObjectIdsStr, 
            opts);
        }
    }
}
