/*
 * Immutable snapshot of installed status, version and receipt presence.
 */
namespace MelteRio.Setup;
internal sealed record InstallationState(bool Installed,string Version,bool HasReceipt);
