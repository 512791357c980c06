namespace Cydario.RemoteControl;
/// <summary>
/// Flags so a peer's set is one bitmask; for example Mouse | Keyboard | Text is 7.
/// ControlEnvelopeV2 is the envelope flag that negotiation refuses to drop silently; it has no wire
/// name, so it is never offered.
/// </summary>
[Flags] public enum ControlCapability { None=0, Mouse=1<<0, Keyboard=1<<1, Text=1<<2, MultiMonitor=1<<3, Touch=1<<4, Pen=1<<5, E2E=1<<6, ControlEnvelopeV2=1<<7 }
/// <summary>
/// Paused is a separate state from Idle, so a session can stop input without leaving control.
/// </summary>
public enum ControlState { Idle, Requesting, Preparing, Active, Paused }
public enum ControlRejection { None, VersionMismatch, KeySpaceUnsupported, CapabilityMismatch, RequiredCapabilityUnavailable, NoUsableCapability }
/// <summary>
/// These are reasons for ending control; LocalInput is the one that carries a
/// LocalInputRevokeReason detail.
/// </summary>
public enum ControlRevokeReason { Host, Viewer, Denied, Timeout, Busy, Idle, ShareStopped, Locked, Disconnected, VersionMismatch, ProtocolAbuse, Expired, PreparingFailed, ReliableGap, LeaseLost, LocalInput }
public enum ControlKeyPrefix { None, E0, E1 }
public enum ControlLeasePhase { Proposed, Committed }
public enum ControlEventKind { Pointer, Button, Wheel, Key, Text, Focus, Ping }
public enum ControlMouseButton { Left, Right, Middle, Back, Forward }
