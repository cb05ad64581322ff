/*
 * Workflow activity that reads one attribute of an object as a string through the service client
 * and exposes it as Result. Unlike the write activities, it uses the service client rather than
 * the workflow manager, passes no user id and adds no origin to the options.
 */
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Workflow.ActivityLibrary;


namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(GetAttributeValueDesigner))]
    public sealed class GetAttributeValue : CodeActivity
    {
        #region Propertys

        [RequiredArgument]
        public InArgument<string> ObjectId { get; set; }

        [RequiredArgument]
        public InArgument<string> Attribute { get; set; }

        public InArgument<string> Options { get; set; }

        public OutArgument<string> Result { get; set; }

        #endregion

        #region Overrides of CodeActivity

        protected override void Execute(CodeActivityContext context)
        {
            IService service = context.GetServiceClient();

            // A null from the service becomes an empty string, so Result is never null for later
            // activities.
            var result = service.GetAttributeAsString("", ObjectId.Get(context), Attribute.Get(context), Options.Get(context)) ?? "";

            Result.Set(context, result);
        }

        #endregion
    }
}
