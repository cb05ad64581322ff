/*
 * Workflow activity that empties a supplied dictionary in place, so every holder of that same
 * instance sees it emptied.
 */
using System.Activities;
using System.Collections.Generic;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary
{
    public sealed class ClearDictionary<TKey, TValue> : CodeActivity
    {
        [RequiredArgument]
        public InArgument<IDictionary<TKey, TValue>> Dictionary { get; set; }
        
        protected override void Execute(CodeActivityContext context)
        {
            var dict = Dictionary.Get(context);
            // A null dictionary is skipped without error.
            if (dict != null)
            {
                dict.Clear();
            }
        }
    }
}
