/*
 * Workflow activity that runs a named operation on an object through the web service core and
 * returns the core's string reply as Result.
 */
using System.Activities;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.Workflow.ActivityLibrary;


namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(PerformObjectOperationDesigner))]
    public sealed class PerformObjectOperation : CodeActivity
    {
        #region Propertys

        [RequiredArgument]
        public InArgument<string> ObjectId { get; set; }

        [RequiredArgument]
        public InArgument<string> Operation { get; set; }

        public OutArgument<string> Result { get; set; }

        #endregion

        #region Overrides of CodeActivity

        protected override void Execute(CodeActivityContext context)
        {
            // This uses the web service core directly, not the workflow manager that the create
            // and modify activities call.
            IWebServiceCore service = context.GetWebServiceCore();

            var userId = context.GetUserId();

            // There is no Options input, so the options start empty and carry only what the
            // workflow context adds as origin.
            var opts = "";
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            // The context's user id is passed second, after the fixed first argument. The reply is
            // stored without replacing null.
            string result = service.PerformObjectOperation("", userId, ObjectId.Get(context), Operation.Get(context), opts);

            Result.Set(context, result);
        }

        #endregion
    }
}
