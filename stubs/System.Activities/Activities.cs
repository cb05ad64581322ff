// Stand-in for System.Activities (Windows Workflow Foundation 4), which Mono does not have: the surface that the
// workflow manager and its activities call, and a small runtime for it. Argument values live in the
// run's environment, not in the activity objects, so one loaded tree serves many runs; unset arguments are filled
// before an activity runs; the root's inputs are checked; Out and InOut arguments come back from the run; an
// activity's exception leaves the run unchanged; and DataContext sees the variables and root arguments in scope.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace System.Activities
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    /// <summary>A named value of one run, found through the scopes of the running activity.</summary>
    internal sealed class Location
    {
        public Type Type;
        public object Value;
    }

    /// <summary>The names of one scope (the root's arguments, or a Sequence's variables) and the enclosing scope.</summary>
    internal sealed class Scope
    {
        public readonly Scope Parent;
        public readonly Dictionary<string, Location> Names = new Dictionary<string, Location>();

        public Scope(Scope parent)
        {
            Parent = parent;
        }

        public Location Find(string name)
        {
            for (Scope scope = this; scope != null; scope = scope.Parent)
            {
                Location location;
                if (scope.Names.TryGetValue(name, out location))
                    return location;
            }
            throw new InvalidOperationException("The name '" + name + "' is not declared in the workflow.");
        }
    }

    public abstract class Argument
    {
        /// <summary>The bound name, "[name]" in XAML, or null for a literal or an unset argument.</summary>
        internal string Reference;
        internal object Literal;

        public abstract Type ArgumentType { get; }
        internal abstract ArgumentDirection Direction { get; }

        internal object GetValue(ActivityContext context)
        {
            object value = Reference == null ? Literal : context.Scope.Find(Reference).Value;
            return value ?? (ArgumentType.IsValueType ? Activator.CreateInstance(ArgumentType) : null);
        }

        internal void SetValue(ActivityContext context, object value)
        {
            if (Reference != null)
                context.Scope.Find(Reference).Value = value;
        }
    }

    public class InArgument<T> : Argument
    {
        public override Type ArgumentType { get { return typeof(T); } }
        internal override ArgumentDirection Direction { get { return ArgumentDirection.In; } }

        public T Get(ActivityContext context)
        {
            return (T)GetValue(context);
        }
    }

    public class OutArgument<T> : Argument
    {
        public override Type ArgumentType { get { return typeof(T); } }
        internal override ArgumentDirection Direction { get { return ArgumentDirection.Out; } }

        public void Set(ActivityContext context, T value)
        {
            SetValue(context, value);
        }
    }

    public class InOutArgument<T> : Argument
    {
        public override Type ArgumentType { get { return typeof(T); } }
        internal override ArgumentDirection Direction { get { return ArgumentDirection.InOut; } }

        public T Get(ActivityContext context)
        {
            return (T)GetValue(context);
        }

        public void Set(ActivityContext context, T value)
        {
            SetValue(context, value);
        }
    }

    public abstract class Variable
    {
        public string Name { get; set; }
        internal abstract Type Type { get; }
        internal Argument Default;
    }

    public sealed class Variable<T> : Variable
    {
        internal override Type Type { get { return typeof(T); } }
    }

    public abstract class Activity
    {
        public string DisplayName { get; set; }

        internal abstract void Run(Scope scope);
    }

    public abstract class Activity<TResult> : Activity
    {
        public OutArgument<TResult> Result { get; set; }
    }

    public class ActivityContext
    {
        internal readonly Scope Scope;

        internal ActivityContext(Scope scope)
        {
            Scope = scope;
        }

        public WorkflowDataContext DataContext
        {
            get { return new WorkflowDataContext(Scope); }
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(Scope scope)
            : base(scope)
        {
        }
    }

    /// <summary>Every name in scope, the innermost first; a descriptor's GetValue reads the name's value in this run.</summary>
    public sealed class WorkflowDataContext : CustomTypeDescriptor
    {
        private readonly Scope scope;

        internal WorkflowDataContext(Scope scope)
        {
            this.scope = scope;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            var names = new Dictionary<string, Location>();
            for (Scope each = scope; each != null; each = each.Parent)
                foreach (var name in each.Names)
                    if (!names.ContainsKey(name.Key))
                        names.Add(name.Key, name.Value);
            return new PropertyDescriptorCollection(names.Select(name => (PropertyDescriptor)new NameDescriptor(name.Key, name.Value)).ToArray());
        }

        private sealed class NameDescriptor : PropertyDescriptor
        {
            private readonly Location location;

            public NameDescriptor(string name, Location location)
                : base(name, null)
            {
                this.location = location;
            }

            public override Type ComponentType { get { return typeof(WorkflowDataContext); } }
            public override Type PropertyType { get { return location.Type; } }
            public override bool IsReadOnly { get { return false; } }
            public override bool CanResetValue(object component) { return false; }
            public override object GetValue(object component) { return location.Value; }
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) { location.Value = value; }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal override void Run(Scope scope)
        {
            Arguments.Fill(this);
            Execute(new CodeActivityContext(scope));
        }
    }

    public abstract class CodeActivity<TResult> : Activity<TResult>
    {
        protected abstract TResult Execute(CodeActivityContext context);

        internal override void Run(Scope scope)
        {
            Arguments.Fill(this);
            var context = new CodeActivityContext(scope);
            Result.Set(context, Execute(context));
        }
    }

    internal static class Arguments
    {
        /// <summary>Gives every unset argument property an unbound argument, whose Get is the default and whose Set does nothing.</summary>
        public static void Fill(Activity activity)
        {
            foreach (var property in activity.GetType().GetProperties())
                if (typeof(Argument).IsAssignableFrom(property.PropertyType) && property.CanWrite && property.GetValue(activity, null) == null)
                    property.SetValue(activity, Activator.CreateInstance(property.PropertyType), null);
        }
    }

    /// <summary>A workflow loaded from XAML: its root arguments and the activity that implements it.</summary>
    public sealed class DynamicActivity : Activity
    {
        internal readonly Dictionary<string, Argument> Properties = new Dictionary<string, Argument>();
        public Activity Implementation { get; set; }

        internal override void Run(Scope scope)
        {
            if (Implementation != null)
                Implementation.Run(scope);
        }
    }

    public static class WorkflowInvoker
    {
        /// <summary>
        /// Runs the workflow with its In and InOut root arguments set from the inputs; any other input, or a value
        /// of another type, is refused with ArgumentException. Returns every Out and InOut root argument.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            var root = workflow as DynamicActivity ?? new DynamicActivity { Implementation = workflow };
            var scope = new Scope(null);
            foreach (var property in root.Properties)
                scope.Names[property.Key] = new Location { Type = property.Value.ArgumentType };
            foreach (var input in inputs ?? new Dictionary<string, object>())
            {
                Argument argument;
                if (!root.Properties.TryGetValue(input.Key, out argument) || argument.Direction == ArgumentDirection.Out)
                    throw new ArgumentException("The input '" + input.Key + "' is not an In or InOut argument of the workflow.", "inputs");
                if (input.Value != null && !argument.ArgumentType.IsInstanceOfType(input.Value))
                    throw new ArgumentException("The input '" + input.Key + "' is not of type " + argument.ArgumentType + ".", "inputs");
                scope.Names[input.Key].Value = input.Value;
            }
            root.Run(scope);
            return root.Properties.Where(property => property.Value.Direction != ArgumentDirection.In)
                .ToDictionary(property => property.Key, property => scope.Names[property.Key].Value);
        }
    }
}

namespace System.Activities.Statements
{
    /// <summary>Runs its activities in order, with its variables in scope.</summary>
    [System.Windows.Markup.ContentProperty("Activities")]
    public sealed class Sequence : Activity
    {
        public Sequence()
        {
            Activities = new Collection<Activity>();
            Variables = new Collection<Variable>();
        }

        public Collection<Activity> Activities { get; private set; }
        public Collection<Variable> Variables { get; private set; }

        internal override void Run(Scope scope)
        {
            var inner = new Scope(scope);
            foreach (Variable variable in Variables)
                inner.Names[variable.Name] = new Location { Type = variable.Type, Value = variable.Default == null ? null : variable.Default.GetValue(new ActivityContext(inner)) };
            foreach (Activity activity in Activities)
                activity.Run(inner);
        }
    }
}
