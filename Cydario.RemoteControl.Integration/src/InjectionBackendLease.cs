using System;
using Cydario.Core;

namespace Cydario.RemoteControl.Integration;

/// <summary>The lifetime and backend produced by one injection source.</summary>
public readonly record struct InjectionBackendLease(
    ISendInputBackend Backend,
    IAsyncDisposable Lifetime);
