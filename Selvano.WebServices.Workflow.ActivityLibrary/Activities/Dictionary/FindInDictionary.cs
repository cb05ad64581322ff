/*
 * Workflow activity that looks up a key, returns whether it was found, and writes the matching
 * value to FoundItem.
 */
using System.Activities;
using System.Collections.Generic;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary
{
    public sealed class FindInDictionary<TKey, TValue> : CodeActivity<bool>
    {
        [RequiredArgument]
        public InArgument<IDictionary<TKey, TValue>> Dictionary { get; set; }
        
        [RequiredArgument]
        public InArgument<TKey> Key { get; set; }

        public OutArgument<TValue> FoundItem { get; set; }

        protected override bool Execute(CodeActivityContext context)
        {
            var dict = Dictionary.Get(context);
            var key = Key.Get(context);
            
            // The presence check comes first, so the indexer is only reached for a key that
            // exists.
            if (dict != null && dict.ContainsKey(key))
            {
                FoundItem.Set(context, dict[key]);
                return true;
            }

            // On a miss or a null dictionary FoundItem is set to default(TValue), for example null
            // for string or 0 for int, so the output is always assigned.
            FoundItem.Set(context, default( TValue ));
            return false;
        }
    }
}
