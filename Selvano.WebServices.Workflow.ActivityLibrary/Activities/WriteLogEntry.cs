/*
 * Workflow activity that writes one log entry tagged with the running workflow's ticket id, its
 * user id and an optional module name.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Selvano.Utils;

using Selvano.WebServices.Workflow.ActivityLibrary.Designers;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof (WriteLogEntryDesigner))]
    public sealed class WriteLogEntry : CodeActivity
    {
        public InArgument<String> Module
        {
            get; set;
        }

        [RequiredArgument]
        public InArgument<String> Message
        {
            get; set;
        }

        public InArgument<ErrorCode> EntryType
        {
            get; set;
        }

        protected override void Execute(CodeActivityContext context)
        {
            var ctx = context.GetWorkflowContext();
            
            // For ticket T1, user u1 and module Mail, the first argument reads "Workflow:T1
            // User:u1 \tMail". An unset Module formats as empty, and an unset EntryType passes the
            // default value of its type.
            Log.WriteLogEntry(string.Format("Workflow:{0} User:{1} \t{2}", ctx.GetTicketId(), ctx.GetUserId(), Module.Get(context)), Message.Get(context), EntryType.Get(context));
        }
    }
}
