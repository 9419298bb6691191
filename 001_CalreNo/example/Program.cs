using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CalreNo.Example
{
    /// <summary>
    /// Does the host program's part: creates CalreNo.Main and, as a COM client does through
    /// IDispatch, calls the IMain member named by the first argument with the other arguments
    /// converted to the member's parameter types; prints the return value and every ref/out value.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            MethodInfo method = args.Length == 0 ? null : typeof(IMain).GetMethod(args[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            ParameterInfo[] parameters = method?.GetParameters();
            if (method == null || args.Length - 1 != parameters.Count(p => !p.IsOut))
            {
                Console.Error.WriteLine("Uso: Example <miembro de IMain> <argumentos...>");
                foreach (MethodInfo m in typeof(IMain).GetMethods())
                    Console.Error.WriteLine($"  {m.Name} {string.Join(" ", m.GetParameters().Where(p => !p.IsOut).Select(p => p.Name))}");
                return 2;
            }

            int next = 1;
            object[] values;
            try
            {
                values = parameters.Select(p => p.IsOut ? null
                    : Convert.ChangeType(args[next++], p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // What IDispatch answers as a type mismatch.
                Console.Error.WriteLine($"Error: el argumento {next - 1} no es del tipo de {parameters[next - 2].Name}: {ex.Message}");
                return 2;
            }
            try
            {
                Console.WriteLine(method.Invoke(new Main(), values));
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"Error: {ex.InnerException.Message}");
                return 1;
            }
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i].ParameterType.IsByRef)
                    Console.WriteLine($"{parameters[i].Name}: {values[i]}");
            return 0;
        }
    }
}
