/*
 * Workflow activity that writes a dictionary of attribute values to one object through the
 * workflow manager, as the current user, after adding the workflow's origin to the options string.
 */
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(SetAttributeValuesDesigner))]
	public sealed class SetAttributeValues : CodeActivity {
		[RequiredArgument]
		public InArgument<string> ObjectId { get; set; }
		[RequiredArgument]
		public InArgument<IDictionary<string, string>> Values { get; set; }
		public InArgument<string> Options { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var manager = context.GetWorkflowManager();
			var options = Options.Get(context);
			// AddOriginToOptions takes options by ref, so the manager receives the amended string
			// rather than the raw input.
			context.GetWorkflowContext().AddOriginToOptions(ref options);
			manager.SetAttributeValues(context.GetUserId(), ObjectId.Get(context), Values.Get(context), options);
		}
	}
}
