/*
 * Workflow activity that reads named attributes of one object through the web service client from
 * Utils and outputs them as a string dictionary.
 */
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities {
	[Designer(typeof(GetAttributeValuesDesigner))]
	public sealed class GetAttributeValues : CodeActivity {
		[RequiredArgument]
		public InArgument<string> ObjectId { get; set; }
		[RequiredArgument]
		public InArgument<string> Attributes { get; set; }
		public InArgument<string> Options { get; set; }
		public OutArgument<IDictionary<string, string>> Result { get; set; }

		protected override void Execute(CodeActivityContext context) {
			var client = context.GetServiceClient();
			var values = client.GetAttributesAsStringDictionary("", ObjectId.Get(context), Attributes.Get(context), Options.Get(context));
			// A null reply yields an empty dictionary, so Result is never null; otherwise the
			// pairs are copied into a new Dictionary, which throws on a repeated key.
			var dict = values != null ? values.ToDictionary(pair => pair.Key, pair => pair.Value) : new Dictionary<string, string>();
			Result.Set(context, dict);
		}
	}
}
