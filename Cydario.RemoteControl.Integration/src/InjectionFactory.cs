namespace Cydario.RemoteControl.Integration;

/// <summary>Starts one injection source and hands back its backend and lifetime. The coordinator
/// awaits it when the operator accepts a request; a throw refuses the request.</summary>
public delegate Task<InjectionBackendLease> InjectionFactory(CancellationToken cancellationToken);
