/*
 * Flags choosing which child-process output streams are redirected; both together give 3.
 */
namespace Zalbevan.Service;

[Flags]
public enum ChildProcessRunnerFlags
{
    None,
    RedirectStandardOutput = 0x1,
    RedirectErrorOutput = 0x2,
}
