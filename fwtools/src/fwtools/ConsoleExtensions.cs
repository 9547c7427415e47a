/*
 * Console helpers that write text in a chosen foreground color and then restore the previous
 * color, and that prompt for a line of input with a default shown. PromptForNonEmptyString builds
 * on PromptWithDefault and keeps asking until the answer is not blank.
 */
using System;

namespace de.fenletec.fwtools
{
    public static class ConsoleExtensions
    {
        public static void ColorWrite(ConsoleColor color, string format, params object[] args)
        {
            // The caller's color is saved first so that it comes back after this write.
            var cc = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;
            System.Console.Write(format,args);
            System.Console.ForegroundColor = cc;
        }

        public static void ColorWriteLine(ConsoleColor color, string format, params object[] args)
        {
            var cc = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;
            System.Console.WriteLine(format, args);
            System.Console.ForegroundColor = cc;
        }

        public static string PromptWithDefault(string prompt, string defaultValue)
        {
            // The default is shown in brackets: prompt "Serial" with default "1" prints "Serial
            // [1]: ".
            ColorWrite(ConsoleColor.Yellow, "{0} [{1}]: ", prompt, defaultValue);
            var ret = System.Console.ReadLine();
            // ReadLine gives null once input has ended. With a usable default, that null falls
            // through to the default below. Without one, PromptForNonEmptyString would get a blank
            // answer back each time and loop forever, so this throws instead.
            if (ret == null && string.IsNullOrWhiteSpace(defaultValue))
            {
                // The input has ended and there is no default to answer with.
                throw new System.IO.EndOfStreamException($"No answer for \"{prompt}\": the input has ended!");
            }
            // A null or empty line (just Enter) picks the default. Other input is trimmed, so an
            // answer of only spaces comes back as an empty string.
            if (!string.IsNullOrEmpty(ret))
            {
                return ret.Trim();
            }
            else
            {
                return defaultValue;
            }
        }

        public static string PromptForNonEmptyString(string prompt, string defaultValue = "")
        {
            string ret = null;
            // With a blank default, Enter alone or an all-space answer repeats the prompt. Ended
            // input leaves the loop through the exception from PromptWithDefault.
            while (string.IsNullOrWhiteSpace(ret))
            {
                ret = PromptWithDefault(prompt, defaultValue);
            }
            return ret;
        }
    }
}
