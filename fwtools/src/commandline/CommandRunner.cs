/*
 * Finds every non-abstract ICommand in this assembly that carries a CommandAttribute, picks the
 * one whose IsMatch accepts the first argument, and runs it. Later arguments that start with - set
 * properties marked with OptionAttribute, converted to the property type with invariant culture.
 * All other arguments become Parameters, whose count must lie within the command's range. The exit
 * code is 1 after printing usage, 2 after an exception, and otherwise whatever Run returns.
 */
using de.fenletec.fwtools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace de.fenletec.commandline
{
    /// <summary>
    /// Starts a command: fwtools &lt;command&gt; [-Option[=value]]... [parameters]
    /// </summary>
    public static class CommandRunner
    {
        public static int Main(string[] args)
        {
            var commands = typeof(CommandRunner).Assembly.GetTypes()
                .Where(t => typeof(ICommand).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new { Type = t, Attribute = t.GetCustomAttribute<CommandAttribute>() })
                .Where(c => c.Attribute != null)
                .Select(c => { c.Attribute.Type = c.Type; return c.Attribute; })
                .ToArray();
            // With no arguments, nothing matches and usage is printed.
            var command = commands.FirstOrDefault(c => args.Length > 0 && c.IsMatch(args[0]));
            if (command == null)
            {
                return Usage(commands);
            }

            // The command type needs a public parameterless constructor.
            var instance = (ICommand)Activator.CreateInstance(command.Type);
            var parameters = new List<string>();
            try
            {
                foreach (var arg in args.Skip(1))
                {
                    // Options and parameters may come in any order.
                    if (!arg.StartsWith("-"))
                    {
                        parameters.Add(arg);
                        continue;
                    }
                    // The split happens at the first = only, so -Out=a=b sets the value a=b.
                    var nameValue = arg.Substring(1).Split(new[] { '=' }, 2);
                    var property = command.Type.GetProperties().FirstOrDefault(p =>
                        string.Equals(p.GetCustomAttribute<OptionAttribute>()?.Name, nameValue[0], StringComparison.InvariantCultureIgnoreCase));
                    if (property == null)
                    {
                        return Usage(commands);
                    }
                    // A bare -Name uses EmptyValue; for example, a bool option whose EmptyValue is
                    // "true" is switched on by -Name alone. A null EmptyValue gives null for
                    // reference types and throws for value types, which ends in exit code 2.
                    var value = nameValue.Length > 1 ? nameValue[1] : property.GetCustomAttribute<OptionAttribute>().EmptyValue;
                    property.SetValue(instance, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
                if (parameters.Count < command.MinParameterCount || parameters.Count > command.MaxParameterCount)
                {
                    return Usage(commands);
                }
                instance.Parameters = parameters.ToArray();
                return instance.Run();
            }
            catch (Exception ex)
            {
                ConsoleExtensions.ColorWriteLine(ConsoleColor.Red, "{0}", ex.Message);
                return 2;
            }
        }

        private static int Usage(IEnumerable<CommandAttribute> commands)
        {
            Console.WriteLine($"{AssemblyVersionInfo.Product} {AssemblyVersionInfo.InformationalVersion}");
            Console.WriteLine("usage: fwtools <command> [-Option[=value]]... [parameters]");
            foreach (var command in commands)
            {
                Console.WriteLine($"  {command.Name} {command.Syntax}: {command.Description}");
                foreach (var option in command.Type.GetProperties().Select(p => p.GetCustomAttribute<OptionAttribute>()).Where(o => o != null))
                {
                    Console.WriteLine($"    -{option.Name} (default: {option.DefaultValue}) {option.LongDescription}");
                }
            }
            return 1;
        }
    }
}
