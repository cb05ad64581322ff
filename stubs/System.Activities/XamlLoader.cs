// Part of the System.Activities stand-in: loads a workflow definition (WF4 XAML) into activities. It reads
// <Activity x:Class> with x:Members arguments as a DynamicActivity, elements of the activities namespace and of
// clr-namespace:NS;assembly=ASM, x:TypeArguments, attribute values as literals or as "[name]" references to an
// argument or variable, content and property elements such as Sequence.Variables. Designer-only attributes and
// attached property elements are skipped. Expressions other than a name are not understood.
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Activities.XamlIntegration
{
    /// <summary>
    /// Parses the reader into an XDocument and hands its root to XamlLoader, which builds
    /// everything by reflection. A root Activity element becomes a DynamicActivity: each x:Members
    /// property must name an Argument type, and the single child that is neither an x: element nor
    /// a dotted property element becomes Implementation. Any other root is created directly. Create
    /// resolves the element's type through ElementType, where x:TypeArguments make a generic type
    /// by backtick arity. It sets unprefixed attributes through Value, which builds arguments or
    /// converts literals. Property-element children are added to list properties or set on the
    /// property, and other children go to the ContentProperty list. Unknown types, members or
    /// prefixes throw InvalidOperationException.
    /// </summary>
    public static class ActivityXamlServices
    {
        public static Activity Load(TextReader reader)
        {
            return new XamlLoader().Load(XDocument.Load(reader).Root);
        }
    }

    internal sealed class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string ActivitiesNamespace = "http://schemas.microsoft.com/netfx/2009/xaml/activities";

        public Activity Load(XElement root)
        {
            if (root.Name != XName.Get("Activity", ActivitiesNamespace))
                return (Activity)Create(root);
            var workflow = new DynamicActivity();
            foreach (XElement property in root.Elements(X + "Members").Elements(X + "Property"))
            {
                Type type = TypeName((string)property.Attribute("Type"), property);
                if (!typeof(Argument).IsAssignableFrom(type))
                    throw new NotSupportedException("The workflow member " + (string)property.Attribute("Name") + " is not an argument.");
                workflow.Properties[(string)property.Attribute("Name")] = (Argument)Activator.CreateInstance(type);
            }
            XElement[] body = root.Elements().Where(element => element.Name.Namespace != X && !element.Name.LocalName.Contains(".")).ToArray();
            if (body.Length > 1)
                throw new InvalidOperationException("A workflow has one activity; put several in a Sequence.");
            workflow.Implementation = body.Length == 0 ? null : (Activity)Create(body[0]);
            return workflow;
        }

        private object Create(XElement element)
        {
            XAttribute typeArguments = element.Attribute(X + "TypeArguments");
            Type type = ElementType(element.Name, element, typeArguments == null ? new Type[0] : Split((string)typeArguments).Select(name => TypeName(name, element)).ToArray());
            object instance = Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None))
            {
                var variable = instance as Variable;
                if (variable != null && attribute.Name.LocalName == "Default")
                    variable.Default = Argument(typeof(InArgument<>).MakeGenericType(variable.Type), attribute.Value);
                else
                {
                    PropertyInfo property = Property(type, attribute.Name.LocalName);
                    property.SetValue(instance, Value(property.PropertyType, attribute.Value), null);
                }
            }
            string prefix = element.Name.LocalName + ".";
            foreach (XElement child in element.Elements().Where(e => e.Name.Namespace != X))
            {
                if (child.Name.LocalName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    PropertyInfo property = Property(type, child.Name.LocalName.Substring(prefix.Length));
                    var collection = property.GetValue(instance, null) as IList;
                    foreach (XElement item in child.Elements())
                    {
                        if (collection != null)
                            collection.Add(Create(item));
                        else
                            property.SetValue(instance, Create(item), null);
                    }
                }
                else if (!child.Name.LocalName.Contains("."))
                {
                    var content = type.GetCustomAttributes(typeof(ContentPropertyAttribute), true).Cast<ContentPropertyAttribute>().FirstOrDefault();
                    if (content == null)
                        throw new InvalidOperationException(type.Name + " has no content for " + child.Name.LocalName + ".");
                    ((IList)Property(type, content.Name).GetValue(instance, null)).Add(Create(child));
                }
            }
            return instance;
        }

        private static PropertyInfo Property(Type type, string name)
        {
            PropertyInfo property = type.GetProperty(name);
            if (property == null)
                throw new InvalidOperationException(type.Name + " has no member " + name + ".");
            return property;
        }

        private static object Value(Type type, string text)
        {
            if (typeof(Argument).IsAssignableFrom(type))
                return Argument(type, text);
            return Literal(type, text);
        }

        private static Argument Argument(Type type, string text)
        {
            var argument = (Argument)Activator.CreateInstance(type);
            string trimmed = text.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                string name = trimmed.Substring(1, trimmed.Length - 2).Trim();
                if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    throw new NotSupportedException("Only the name of an argument or variable is understood as an expression: " + text);
                argument.Reference = name;
            }
            else
                argument.Literal = Literal(argument.ArgumentType, text);
            return argument;
        }

        private static object Literal(Type type, string text)
        {
            if (type == typeof(string) || type == typeof(object))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        /// <summary>Splits "a, b(c, d)" at the commas outside parentheses.</summary>
        private static string[] Split(string names)
        {
            var parts = new System.Collections.Generic.List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == '(') depth++;
                else if (names[i] == ')') depth--;
                else if (names[i] == ',' && depth == 0)
                {
                    parts.Add(names.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(names.Substring(start).Trim());
            return parts.ToArray();
        }

        /// <summary>A XAML type name such as x:String or scg:Dictionary(x:String, x:String), with prefixes of the element's scope.</summary>
        private static Type TypeName(string name, XElement scope)
        {
            name = name.Trim();
            int open = name.IndexOf('(');
            Type[] arguments = open < 0 ? new Type[0] : Split(name.Substring(open + 1, name.LastIndexOf(')') - open - 1)).Select(argument => TypeName(argument, scope)).ToArray();
            string qualified = open < 0 ? name : name.Substring(0, open);
            int colon = qualified.IndexOf(':');
            XNamespace ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(qualified.Substring(0, colon));
            if (ns == null)
                throw new InvalidOperationException("Unknown prefix in type name " + name + ".");
            return ElementType(ns + qualified.Substring(colon + 1), scope, arguments);
        }

        private static Type ElementType(XName name, XElement scope, Type[] arguments)
        {
            string local = name.LocalName + (arguments.Length > 0 ? "`" + arguments.Length : "");
            Type type = null;
            if (name.Namespace == X)
                type = Type.GetType("System." + name.LocalName);
            else if (name.NamespaceName == ActivitiesNamespace)
                type = typeof(Activity).Assembly.GetType("System.Activities." + local) ?? typeof(Activity).Assembly.GetType("System.Activities.Statements." + local);
            else if (name.NamespaceName.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string[] parts = name.NamespaceName.Substring("clr-namespace:".Length).Split(';');
                string assembly = parts.Skip(1).Where(part => part.StartsWith("assembly=", StringComparison.Ordinal)).Select(part => part.Substring("assembly=".Length)).FirstOrDefault();
                type = (assembly == null ? typeof(Activity).Assembly : Assembly.Load(assembly)).GetType(parts[0] + "." + local);
            }
            if (type == null)
                throw new InvalidOperationException("Unknown type " + name + ".");
            return arguments.Length > 0 ? type.MakeGenericType(arguments) : type;
        }
    }
}
