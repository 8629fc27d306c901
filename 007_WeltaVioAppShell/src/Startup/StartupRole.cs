/*
 * Launch role; App shuts down at once when Forwarder is decided.
 */
namespace WeltaVio.App.Shell.Startup;

enum StartupRole
{
    Owner,
    Forwarder,
}
