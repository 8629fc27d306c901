/*
 * Three results a shell verification can report: verified, not ready, refused.
 */
namespace WeltaVio.App.Shell.Startup;

enum ShellVerificationOutcome
{
    Verified,
    NotReady,
    Refused,
}
