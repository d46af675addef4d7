/*
 * Holds an immutable snapshot of four readiness flags plus a message.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskCodeWorkerStatus(bool Ready, bool SdkInstalled, bool CredentialConfigured, bool AccountVerified, string Message);
