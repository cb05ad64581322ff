/*
 * Workflow activity that sends a mail message through the web service core and reports the core's
 * success flag as Result. Sender, optional reply-to, recipients, copy lists, subject and body are
 * each taken as a single string.
 */
using System.Activities;
using System.ComponentModel;
using System.Net.Mail;

using Selvano.WebServices.Workflow.ActivityLibrary.Designers;
using Selvano.WebServices.BaseInterface;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(SendEmailDesigner))]
    public sealed class SendEmail : CodeActivity
    {
        #region Propertys

        [RequiredArgument]
        public InArgument<string> From { get; set; }

        /// <summary>
        /// Optional addresses left unset reach the service as null.
        /// </summary>
        public InArgument<string> ReplyTo { get; set; }

        [RequiredArgument]
        public InArgument<string> To { get; set; }

        public InArgument<string> ToCc { get; set; }
        
        public InArgument<string> ToBcc { get; set; }
        
        [RequiredArgument]
        public InArgument<string> Subject { get; set; }
        
        [RequiredArgument]
        public InArgument<string> Body { get; set; }

        public OutArgument<bool> Result { get; set; }

        #endregion

        #region Overrides of CodeActivity

        protected override void Execute(CodeActivityContext context)
        {
            IWebServiceCore service = context.GetWebServiceCore();

            // Arguments go in the order From, ReplyTo, To, ToCc, ToBcc, Subject, Body. The last
            // two arguments are the same on every run and are not exposed as activity inputs.
            bool ret = service.SendEmail(From.Get(context), ReplyTo.Get(context), To.Get(context), 
                ToCc.Get(context), ToBcc.Get(context), Subject.Get(context), Body.Get(context), true, null);

            // Result is whatever boolean the service returns; the activity itself does not raise
            // an error on false.
            Result.Set(context, ret);
        }

        #endregion
    }
}
