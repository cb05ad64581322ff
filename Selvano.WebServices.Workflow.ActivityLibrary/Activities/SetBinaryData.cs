/*
 * Workflow activity that stores a BinaryData value into an object attribute through the workflow
 * manager. The write is made on behalf of the context's user, with origin added to the options.
 */
using System;
using System.Activities;
using System.ComponentModel;

using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(SetBinaryDataDesigner))]
    public sealed class SetBinaryData : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> ObjectId
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> Attribute
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<BinaryData> Value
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
            
            // Origin is added before the call so the write carries it; the read activity
            // GetBinaryData skips this step.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            // The value is passed exactly as supplied. The call returns nothing, and no output is
            // set.
            manager.SetBinaryData(context.GetUserId(), ObjectId.Get( context ), Attribute.Get( context ), 
            Value.Get( context ), 
            opts );
        }
    }
}
