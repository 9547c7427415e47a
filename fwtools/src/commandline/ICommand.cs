/*
 * The runner sets Parameters and then calls Run to get the exit code.
 */
namespace de.fenletec.commandline
{
    public interface ICommand
    {
        string[] Parameters { get; set; }

        int Run();
    }
}
