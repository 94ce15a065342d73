/*
 * Messages of the typed commands in Execute.
 */
namespace CulvertBuilder
{
    /// <summary>
    /// Constant texts for command-line messages and alert texts. The two ribbon messages start and
    /// end with a newline so they stand on their own line, and csCmdErr ends with ": " so error
    /// details can follow it.
    /// </summary>
    internal static class Text
    {
        public const string csRemRibMsg = "\nCulvert Builder ribbon tab removed.\n";
        public const string csRemRibnfMsg = "\nCulvert Builder ribbon tab not found.\n";
        public const string csLiceReq = "A valid license is required to use Culvert Builder.";
        public const string csLic = "License Required";
        public const string csLiceAgain = "The license could not be validated. Please try again.";
        public const string csNoLic = "Invalid License";
        public const string csCmdMsg = "Please open a drawing before running this command.";
        public const string csCmdErr = "\nCulvertBuilder error: ";
        public const string csWord183 = "183";
        public const string csWord177 = "177";
        public const string csWord3081 = "3081";
    }
}
