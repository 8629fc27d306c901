/*
 * Two-way verdict of a version check: attach or refuse.
 */
namespace WeltaVio.App.Shell.Startup;

enum ShellVersionVerdict
{
    Attach,
    Refuse,
}
