/*
 * Writes console messages in a chosen foreground colour and resets the colour after each write so
 * later output is unaffected; Write either continues the current line or falls back to WriteLine.
 */
using System;

namespace FSLogix_Converter
{
    public class DebugConsole
    {
        public static void WriteLine(string message, ConsoleColor color = ConsoleColor.White)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        public static void Write(string message, bool continueLine = false, ConsoleColor color = ConsoleColor.White)
        {
            if (continueLine)
            {
                Console.ForegroundColor = color;
                Console.Write(message);
                Console.ResetColor();
            }
            else
            {
                WriteLine(message, color);
            }
        }
    }
}
