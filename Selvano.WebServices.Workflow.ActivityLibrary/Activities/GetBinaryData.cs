/*
 * Workflow activity that fetches the binary contents of an object attribute through the service
 * client and hands the BinaryData object to Result.
 */
using System;
using System.Activities;
using System.ComponentModel;

using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(GetBinaryDataDesigner))]
    public sealed class GetBinaryData : CodeActivity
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

        public InArgument<String> Options
        {
            get; set;
        }

        public OutArgument<BinaryData> Result
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
			var service = context.GetServiceClient();
			
			// Options go through as supplied; no origin is added and no user id is passed, as in
			// the other read activities.
			BinaryData value = service.GetBinaryData("", ObjectId.Get( context ), Attribute.Get( context ), Options.Get( context ));

			// Unlike the string reads, a null return is stored as is, so consumers must handle a
			// null Result.
			Result.Set(context, value);
        }
    }
}
