/*
 * Contracts the control code depends on: geometry generation, a millisecond clock, area-tagged
 * logging, an input injection backend, and the outcomes of queue admission.
 */
namespace Cydario.RemoteControl;
public interface IGeometryBound { long GeomGen {get;} }
public interface IControlClock { long NowMs {get;} }
public interface IControlLog { void Write(string area,string message); }
public interface ISendInputBackend { void MouseMove(int px,int py);void MouseButton(ControlMouseButton button,bool down);void Wheel(int deltaX,int deltaY,bool precise);void Key(int scanCode,bool extended,bool down);void Text(string utf8); }
public enum QueueAdmission { Accepted, Coalesced, DroppedStale, Overflow }
