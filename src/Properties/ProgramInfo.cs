/*
 * Compile-time constants for the program's name, version, author and year, which Printer.PrintHelp
 * prints together on its first line.
 */
namespace sw_uploader.Properties
{
    public class ProgramInfo
    {
        public const string ProgramName = "sw_uploader";
        public const string ProgramVersion = "1.0";
        public const string ProgramAuthor = "Jan \"Sample\" Nowak";
        public const string ProgramYear = "2014";
    }
}
