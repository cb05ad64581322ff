/*
 * Workflow activity that asks the workflow manager to attach a named style to an attribute. It
 * passes the calling user's id, then the ticket id, attribute and style name, and sets no output.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (AddAttributeStyleDesigner))]
    public sealed class AddAttributeStyle : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> TicketId
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> Attribute
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> StyleName
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
            var manager = context.GetWorkflowManager();

            // The user id comes from the activity context rather than from an input, so every run
            // acts on behalf of the workflow's user.
            manager.AddStyleForAttribute(context.GetUserId(), 
            TicketId.Get( context ), 
            Attribute.Get( context ), 
            StyleName.Get( context ) );
        }
    }
}
