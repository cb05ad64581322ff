/*
 * Workflow activity that removes one key from a supplied dictionary and reports whether it did.
 */
using System.Activities;
using System.Collections.Generic;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary
{
    public sealed class RemoveFromDictionary<TKey, TValue> : CodeActivity<bool>
    {
        [RequiredArgument]
        public InArgument<IDictionary<TKey, TValue>> Dictionary { get; set; }
        
        [RequiredArgument]
        public InArgument<TKey> Key { get; set; }

        protected override bool Execute(CodeActivityContext context)
        {
            var dict = Dictionary.Get(context);
            var key = Key.Get(context);
            // Returns true only when the dictionary is non-null, holds the key and Remove reports
            // success. A missing key or a null dictionary gives false with no change.
            return (dict != null && dict.ContainsKey(key) && dict.Remove(key));
        }
    }
}
