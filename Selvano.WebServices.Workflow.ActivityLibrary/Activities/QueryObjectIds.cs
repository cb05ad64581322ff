/*
 * Workflow activity that runs a query through the web service client from Utils and outputs the
 * matching object ids as a list.
 */
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(QueryObjectIdsDesigner))]
	public sealed class QueryObjectIds : CodeActivity {
		[RequiredArgument]
		public InArgument<string> Query { get; set; }
		public InArgument<string> Criteria { get; set; }
		public InArgument<string> SortBy { get; set; }
		public InArgument<string> Options { get; set; }
		public OutArgument<ICollection<string>> Result { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var client = context.GetServiceClient();
			// Criteria, SortBy and Options are not marked required; ToList reads the client's
			// reply once and stores the ids in a List for Result.
			var objectIds = client.QueryObjectIds("", Query.Get(context), Criteria.Get(context), SortBy.Get(context), Options.Get(context)).ToList();
			Result.Set(context, objectIds);
		}
	}
}
