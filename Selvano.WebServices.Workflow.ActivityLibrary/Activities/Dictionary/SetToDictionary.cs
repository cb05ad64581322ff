/*
 * Workflow activity that stores a value under a key in a supplied dictionary, changing that
 * instance in place.
 */
using System.Activities;
using System.Collections.Generic;

namespace Selvano.WebServices.Workflow.ActivityLibrary.Activities.Dictionary
{
    public sealed class SetToDictionary<TKey, TValue> : CodeActivity
    {
        [RequiredArgument]
        public InArgument<IDictionary<TKey, TValue>> Dictionary { get; set; }
        
        [RequiredArgument]
        public InArgument<TKey> Key { get; set; }

        [RequiredArgument]
        public InArgument<TValue> Value { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var dict = Dictionary.Get(context);
            if (dict != null)
            {
                // The indexer adds a new key or overwrites an existing one, so repeated runs with
                // the same key keep only the last value; a null dictionary is skipped.
                dict[Key.Get(context)] = Value.Get(context);
            }
        }
    }
}
