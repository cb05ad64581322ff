/*
 * Workflow activity that tells the workflow manager to remove one named style from an attribute on
 * a ticket, acting as the current user; it sets no output.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(RemoveAttributeStyleDesigner))]
	public sealed class RemoveAttributeStyle : CodeActivity {
		[RequiredArgument]
		public InArgument<string> TicketId { get; set; }
		[RequiredArgument]
		public InArgument<string> Attribute { get; set; }
		[RequiredArgument]
		public InArgument<string> StyleName { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var workflowManager = context.GetWorkflowManager();
			// RequiredArgument makes workflow validation fail if any of the three inputs is left
			// unbound.
			workflowManager.RemoveStyleForAttribute(context.GetUserId(), TicketId.Get(context), Attribute.Get(context), StyleName.Get(context));
		}
	}
}
