/*
 * Workflow activity that asks the service client for a portal URL for an object, optionally for a
 * named view, and returns it as a string.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (GetPortalUrlDesigner))]
    public sealed class GetPortalUrl : CodeActivity
    {
        [RequiredArgument]
        public InArgument<String> ObjectId
        {
            get; set;
        }

        public InArgument<String> ViewName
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
			var service = context.GetServiceClient();
			
			// ViewName is optional and is passed even when unset, in which case the service
			// receives null.
			var value = service.GetPortalUrl( "", ObjectId.Get( context ), ViewName.Get( context ), Options.Get( context ) );

			// A null URL is replaced by an empty string.
			Result.Set(context, value ?? "");
        }
    }
}
