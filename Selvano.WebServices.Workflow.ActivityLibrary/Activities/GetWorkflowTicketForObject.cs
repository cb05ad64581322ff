/*
 * Workflow activity that asks the workflow manager for the ticket id tied to an object and a
 * workflow symbol, passing the current user id and the CreateIfNotFound flag, and outputs that id.
 */
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(GetWorkflowTicketForObjectDesigner))]
	public sealed class GetWorkflowTicketForObject : CodeActivity {
		[RequiredArgument]
		public InArgument<string> ObjectId { get; set; }
		[RequiredArgument]
		public InArgument<string> WorkflowSymbol { get; set; }
		[RequiredArgument]
		public InArgument<bool> CreateIfNotFound { get; set; }
		public OutArgument<string> Result { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var manager = context.GetWorkflowManager();
			// The user id comes from the same workflow context that supplies the manager.
			var id = manager.GetWorkflowTicketForObject(context.GetUserId(), ObjectId.Get(context), WorkflowSymbol.Get(context), CreateIfNotFound.Get(context));
			Result.Set(context, id);
		}
	}
}
