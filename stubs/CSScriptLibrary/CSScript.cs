// Stand-in for the CS-Script library (CSScriptLibrary): only the members that ScriptManager calls. It compiles
// the script for real with CodeDom's C# compiler, referencing the loaded Selvano assemblies.
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    public delegate object MethodDelegate(params object[] parameters);

    public static class CSScript
    {
        /// <summary>
        /// Compiles the C# file into an in-memory assembly; throws ApplicationException with the compiler errors.
        /// </summary>
        public static Assembly Load(string scriptFile)
        {
            var parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (!assembly.IsDynamic && assembly.GetName().Name.StartsWith("Selvano", StringComparison.Ordinal) && assembly.Location.Length > 0)
                    parameters.ReferencedAssemblies.Add(assembly.Location);
            using (var provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromFile(parameters, scriptFile);
                if (results.Errors.HasErrors)
                    throw new ApplicationException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Select(error => error.ToString())));
                return results.CompiledAssembly;
            }
        }
    }

    public class AsmHelper
    {
        private readonly Assembly assembly;

        public AsmHelper(Assembly assembly)
        {
            this.assembly = assembly;
        }

        /// <summary>
        /// Finds the static method "Type.Method" whose parameters take the given arguments; throws
        /// ApplicationException when there is none.
        /// </summary>
        public MethodDelegate GetStaticMethod(string methodName, params object[] args)
        {
            int dot = methodName.LastIndexOf('.');
            string typeName = methodName.Substring(0, dot), name = methodName.Substring(dot + 1);
            MethodInfo method = assembly.GetTypes()
                .Where(type => type.FullName == typeName || type.Name == typeName)
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(candidate => candidate.Name == name && Fits(candidate.GetParameters(), args));
            if (method == null)
                throw new ApplicationException("Method " + methodName + " not found in the script.");
            return parameters => method.Invoke(null, parameters);
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            return parameters.Length == args.Length
                && parameters.Zip(args, (parameter, arg) => arg == null ? !parameter.ParameterType.IsValueType : parameter.ParameterType.IsInstanceOfType(arg)).All(fits => fits);
        }
    }
}
