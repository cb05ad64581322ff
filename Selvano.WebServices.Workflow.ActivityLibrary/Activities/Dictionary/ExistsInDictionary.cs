/*
 * Workflow activity whose boolean result tells whether a key is present in a supplied dictionary,
 * without reading or changing the stored value.
 */
using System.Activities;
using System.Collections.Generic;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary
{
    public sealed class ExistsInDictionary<TKey, TValue> : CodeActivity<bool>
    {
        [RequiredArgument]
        public InArgument<IDictionary<TKey, TValue>> Dictionary { get; set; }
        
        [RequiredArgument]
        public InArgument<TKey> Key { get; set; }

        protected override bool Execute(CodeActivityContext context)
        {
            var dict = Dictionary.Get(context);
            // Short-circuit evaluation means a null dictionary yields false before the key is
            // read.
            return (dict != null && dict.ContainsKey(Key.Get(context)));
        }
    }
}
