/*
 * Finds a public static SqlClrRoutines method whose SqlFunction Name matches the first argument,
 * ignoring case, then converts the remaining arguments to its parameter types, invokes it and
 * prints the result. Exit code 2 means a usage error, 1 means the routine threw, and 0 means
 * success.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;
using Vallarex.Arca.PercEng.SqlClr;

namespace Example
{
    /// <summary>
    /// Plays SQL Server's part for "SELECT dbo.afn_...(...)": finds the function by its SQL name,
    /// turns each argument into the parameter's type, calls it and prints the result.
    /// Usage: Example.exe afn_Name [arg ...]   (NULL for null; arguments left out take their default)
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe afn_Name [arg ...]");
                return 2;
            }

            var method = typeof(SqlClrRoutines).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<SqlFunctionAttribute>()?.Name, args[0], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                Console.Error.WriteLine($"no function named {args[0]}");
                return 2;
            }

            var parameters = method.GetParameters();
            // Passing fewer arguments than there are parameters is allowed; passing more is
            // rejected.
            if (args.Length - 1 > parameters.Length)
            {
                Console.Error.WriteLine($"{args[0]} takes {parameters.Length} arguments");
                return 2;
            }

            // Parameters with no argument get Type.Missing, so Invoke uses their declared
            // defaults. For example, "afn_X 5" against two parameters fills only the first.
            var values = parameters.Select((p, i) => i + 1 < args.Length ? toParameterType(args[i + 1], p.ParameterType) : Type.Missing).ToArray();
            try
            {
                var result = method.Invoke(null, values);
                // SqlTypes nulls implement INullable, so SqlString.Null prints NULL just like a
                // plain null.
                Console.WriteLine(result == null || result is INullable nullable && nullable.IsNull ? "NULL" : Convert.ToString(result, CultureInfo.InvariantCulture));
                return 0;
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps the routine's exception, so the inner message is the routine's own.
                Console.Error.WriteLine(e.InnerException.Message);
                return 1;
            }
        }

        static object toParameterType(string text, Type type)
        {
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return null;
            // ChangeType cannot target Nullable<T>, so the conversion targets T. The invariant
            // culture parses "1.5" the same on every machine.
            return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }
    }
}
