// Stands in for the SIMPL+ wrapper that loads AVSwitcher on a Crestron processor: it sets the
// feedback callbacks, calls init, then makes one call per line read from standard input.
using System;
using System.Reflection;
using Crestron.SimplSharp;
using Janus.Crestron.WelneVan.DirectorSeries;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Any argument count other than four prints the usage line and exits without creating
            // the switcher.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Example <ip> <port> <pollMinutes> <model 1=D4600 2=M4800 3=M6400 4=D2800>");
                return;
            }
            AVSwitcher switcher = new AVSwitcher();
            // Each callback prints a letter for the signal kind (D, A or S), then the join, then
            // the value; the array forms put the index between join and value.
            switcher.DigitalOutCallbackFn = delegate(uint join, uint value) { Console.WriteLine("D " + join + " " + value); };
            switcher.AnalogOutCallbackFn = delegate(uint join, uint value) { Console.WriteLine("A " + join + " " + value); };
            switcher.StrOutCallbackFn = delegate(uint join, SimplSharpString value) { Console.WriteLine("S " + join + " " + value); };
            switcher.DigitalOutArrayCallbackFn = delegate(uint join, uint index, uint value) { Console.WriteLine("D " + join + " " + index + " " + value); };
            switcher.AnalogOutArrayCallbackFn = delegate(uint join, uint index, uint value) { Console.WriteLine("A " + join + " " + index + " " + value); };
            switcher.StrOutArrayCallbackFn = delegate(uint join, uint index, SimplSharpString value) { Console.WriteLine("S " + join + " " + index + " " + value); };
            // The port, poll minutes and model go through int.Parse with no catch, so a
            // non-numeric argument ends the program here.
            switcher.init(args[0], int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));

            string line;
            // The loop stops at end of input or at a line that trims to "Dispose", and blank lines
            // are skipped; either way the switcher is disposed afterwards.
            while ((line = Console.ReadLine()) != null && line.Trim() != "Dispose")
            {
                if (line.Trim().Length > 0)
                {
                    Call(switcher, line.Trim());
                }
            }
            switcher.Dispose();
        }

        /// <summary>Call the public AVSwitcher method named first on the line with the arguments after it.</summary>
        private static void Call(AVSwitcher switcher, string line)
        {
            // The line is already trimmed, but splitting on single spaces turns doubled inner
            // spaces into empty words, and an empty word fails conversion for any parameter that
            // is not the trailing rest-of-line string.
            string[] words = line.Split(' ');
            bool named = false;
            // Only public instance methods declared on AVSwitcher itself are found, and overloads
            // are tried in turn until one accepts the words.
            foreach (MethodInfo method in typeof(AVSwitcher).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.Name != words[0])
                {
                    continue;
                }
                // This flag tells apart a name that matches no method from a name whose every
                // overload rejected the words.
                named = true;
                object[] arguments = Arguments(method.GetParameters(), words);
                if (arguments != null)
                {
                    try
                    {
                        method.Invoke(switcher, arguments);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Only exceptions thrown inside the invoked method are caught and
                        // reported, by their inner message.
                        Console.WriteLine("Error: " + words[0] + " threw " + e.InnerException.Message);
                    }
                    return;
                }
            }
            Console.WriteLine(named ? "Wrong arguments for " + words[0] : "Unknown method " + words[0]);
        }

        private static object[] Arguments(ParameterInfo[] parameters, string[] words)
        {
            // A SimplSharpString last takes the rest of the line; otherwise one word an argument
            int last = parameters.Length - 1;
            bool restOfLine = last >= 0 && parameters[last].ParameterType == typeof(SimplSharpString);
            // For (uint, SimplSharpString), "SetName 2 Room A" gives 4 words, enough since at
            // least 3 are needed; otherwise the count must be exactly parameters plus the name.
            if (restOfLine ? words.Length <= parameters.Length : words.Length != parameters.Length + 1)
            {
                return null;
            }
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                try
                {
                    // Words are offset by one because word 0 is the method name; in the example
                    // above, i = 1 joins words 2 and 3 into "Room A".
                    arguments[i] = (restOfLine && i == last)
                        ? (SimplSharpString)string.Join(" ", words, i + 1, words.Length - i - 1)
                        : Convert.ChangeType(words[i + 1], parameters[i].ParameterType);
                }
                catch (Exception)
                {
                    // A conversion failure, such as "abc" or "-1" for a uint, rejects this
                    // overload so the next one can be tried.
                    return null;
                }
            }
            return arguments;
        }
    }
}
