using System;
using System.Management;

namespace FSLogix_Converter
{
    /// <summary>
    /// Console helpers that print in a colour and then restore the default colour, so later output
    /// from other code is not tinted.
    /// </summary>
    public class DebugConsole
    {
        public static void WriteLine(string message, ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        /// <summary>
        /// When continueLine is true the text is written over the current line from its start, which
        /// lets the progress bar redraw in place.
        /// </summary>
        public static void Write(string message, bool continueLine = false, ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;
            if (continueLine)
                Console.Write("\r" + message);
            else
                Console.WriteLine(message);
            Console.ResetColor();
        }
    }
}
