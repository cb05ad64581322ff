/*
 * Workflow activity that gets the workflow manager from the activity's data context through Utils,
 * asks it for the styles active on one attribute of one ticket, and outputs them as a collection.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(GetActiveAttributeStylesDesigner))]
	public sealed class GetActiveAttributeStyles : CodeActivity {
		[RequiredArgument]
		public InArgument<string> TicketId { get; set; }
		[RequiredArgument]
		public InArgument<string> Attribute { get; set; }
		public OutArgument<ICollection<string>> Result { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var workflowManager = context.GetWorkflowManager();
			var result = workflowManager.GetActiveStylesForAttribute(TicketId.Get(context), Attribute.Get(context));
			// ToList reads the returned sequence once and stores the items in a concrete list.
			Result.Set(context, result.ToList());
		}
	}
}
