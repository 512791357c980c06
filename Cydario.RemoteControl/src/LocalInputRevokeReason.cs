/*
 * Two causes for revoking control over local input: a dangerous key or repeated conflicts.
 */
namespace Cydario.RemoteControl;
public enum LocalInputRevokeReason { DangerousKey, RepeatedConflicts }
