/*
 * Workflow activity that writes a single string attribute on an object. It wraps the attribute in
 * a one-entry dictionary and calls the workflow manager's bulk setter, with origin added to the
 * options.
 */
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using Selvano.WebServices.Workflow.ActivityLibrary.Designers;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;
using Selvano.WebServices.Workflow.ActivityLibrary;


namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities
{
    [Designer(typeof(SetAttributeValueDesigner))]
    public sealed class SetAttributeValue : CodeActivity
    {
        #region Propertys

        [RequiredArgument]
        public InArgument<string> ObjectId { get; set; }

        [RequiredArgument]
        public InArgument<string> Attribute { get; set; }

        [RequiredArgument]
        public InArgument<string> Value { get; set; }

        public InArgument<string> Options { get; set; }

        #endregion

        #region Overrides of CodeActivity

        protected override void Execute(CodeActivityContext context)
        {
            IWorkflowManager manager = context.GetWorkflowManager();

            // A fresh one-entry dictionary is built on each run. For example, Attribute "Status"
            // and Value "Done" give {"Status": "Done"}, which lets the bulk setter serve a single
            // write.
            var attrs = new Dictionary<string, string>();

            attrs[Attribute.Get(context)] = Value.Get(context);

            var opts = Options.Get(context);
            
            // Origin is added even when Options is unset; opts is then null and is passed by
            // reference for the context to fill.
            context.GetWorkflowContext().AddOriginToOptions(ref opts);

            // The context's user id is passed first; nothing is returned or set.
            manager.SetAttributeValues(context.GetUserId(), ObjectId.Get(context), attrs, opts);
        }

        #endregion
    }
}
