/*
 * Static console helpers used throughout the program. Their one piece of shared state is the
 * interactive flag, set by SwUploader.Init. When the flag is on, Error waits for a key press after
 * printing.
 */
using System;
using sw_uploader.Properties;

namespace sw_uploader
{
    public class Printer
    {
        /// <summary>
        /// False until SetInteractive runs, so errors printed during argument checks never wait for
        /// a key.
        /// </summary>
        private static bool interactive_ = false;

        public static void PrintHelp()
        {
            Console.WriteLine(String.Format("{0} {1} Copyright by {2} {3}", ProgramInfo.ProgramName, ProgramInfo.ProgramVersion, ProgramInfo.ProgramAuthor, ProgramInfo.ProgramYear));
            Console.WriteLine("USAGE: sw_uploader <COM_PORT> <FILE>.bin [n] [p]");
            Console.WriteLine("\tn - non-interactive mode");
            Console.WriteLine("\tp - preserve flash content");
        }

        public static void Error(string message)
        {
            Console.WriteLine("ERROR: " + message + ", exitting...");

            if (interactive_)
            {
                Console.WriteLine("\nPress any key to continue . . .");
                Console.ReadKey(true);
            }
        }

        public static void Info(string message)
        {
            Console.WriteLine(" " + message);
        }

        public static void Step(string message)
        {
            Console.WriteLine(">>> " + message + ":");
        }

        public static void StatusLine(string message)
        {
            // The carriage return moves back to the line start and spaces blank it, so each status
            // message overwrites the one before it.
            Console.Write("\r                                                 ");
            Console.Write("\r" + message);
        }

        /// <summary>
        /// True only on an exact, case-sensitive match. If ReadLine returns null at end of input,
        /// that never equals a non-null conf.
        /// </summary>
        public static bool RequestInput(string str, string conf)
        {
            Console.WriteLine("  " + str);
            Console.Write("   => ");
            string val = Console.ReadLine();

            if(val != conf)
            {
                return false;
            }

            return true;
        }

        public static void SetInteractive(bool val)
        {
            Printer.interactive_ = val;
        }
    }
}
