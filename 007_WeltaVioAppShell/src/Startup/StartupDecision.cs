namespace WeltaVio.App.Shell.Startup;

/// <summary>The role a launched instance takes at startup and whether a forward succeeded.</summary>
internal sealed record StartupDecision(StartupRole Role, bool Forwarded);
