/*
 * Shared lifecycle for both ends of a remote-control session: a one-time transport subscription,
 * state changes, the attached grant and teardown. Begin bumps an operation epoch and sets a state.
 * A derived class then attaches a grant. Close or CloseAsync bump the epoch again, return to Idle,
 * append an audit entry and raise Closed. Async work can capture OperationEpoch and call
 * IsCurrentOperation to drop results that arrive after a close, restart or dispose. LifecycleGate
 * guards the epoch, state and disposal, while a separate semaphore serializes subscription setup
 * so its awaits happen outside that lock.
 */
using System.Text.Json.Nodes;

namespace Cydario.RemoteControl;

/// <summary>画面を見る接続と、見られる接続に共通する制御状態。</summary>
public abstract class ControlSessionBase : IDisposable
{
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Serializes EnsureSubscribedAsync across awaits, which a lock statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionGate = new(1, 1);
    protected object LifecycleGate { get; } = new();
    public string LocalId { get; set; } = "";
    public ControlHealth Health { get; } = new();

    private bool _subscribed, _disposed;
    private long _operationEpoch;
    private DateTimeOffset _openedAt;

    protected ControlSessionBase(
        IControlTransport transport,
        IControlClock clock,
        ControlAudit? audit = null,
        IControlLog? log = null,
        ControlHealth? health = null)
    {
        Transport = transport;
        Clock = clock;
        Audit = audit;
        Log = log ?? NullControlLog.Instance;
        // Lets callers share one health object; otherwise the instance from the property
        // initializer is kept.
        if (health is not null) Health = health;
    }

    protected IControlTransport Transport { get; }
    protected IControlClock Clock { get; }
    protected ControlAudit? Audit { get; }
    protected IControlLog Log { get; }

    public long OperationEpoch
    {
        get { lock (LifecycleGate) return _operationEpoch; }
    }

    protected bool IsDisposed
    {
        get { lock (LifecycleGate) return _disposed; }
    }

    /// <summary>
    /// Returns false once the session is disposed, when any later Begin, Close or Dispose has moved
    /// the epoch past the captured value, or while Idle. For example, an operation captures epoch
    /// 3, then Close makes it 4, so that operation now gets false.
    /// </summary>
    protected bool IsCurrentOperation(long epoch)
    {
        lock (LifecycleGate)
            return !_disposed &&
                   _operationEpoch == epoch &&
                   State != ControlState.Idle;
    }

    /// <summary>
    /// Derived classes can override these to report ids other than the attached grant's. CloseAsync
    /// reads them before Close clears Grant.
    /// </summary>
    protected virtual string? RevocableGrantId => Grant?.GrantId;
    protected virtual string? RevocableRequestId => Grant?.RequestId;
    protected virtual long RevocableWorkerEpoch => Grant?.WorkerEpoch ?? 0;

    /// <summary>今の状態。</summary>
    public ControlState State { get; protected set; }

    /// <summary>有効な制御資格。</summary>
    public ControlGrant? Grant { get; protected set; }

    /// <summary>切断したら画面をロックする。見られる側だけ。</summary>
    public bool LockOnDisconnect { get; set; }

    /// <summary>ロック操作を実行する場所はアプリ側が差し込む。</summary>
    public Action? LockWorkstation { get; set; }

    /// <summary>終了理由。</summary>
    public ControlRevokeReason? ClosedReason { get; private set; }

    /// <summary>補足メッセージ。</summary>
    public string? ClosedMessage { get; private set; }

    /// <summary>今の表示やボタンが対象にしている接続。閉じてよいかの判断に使う。</summary>
    public bool HasSession => State != ControlState.Idle;

    /// <summary>制御が終わったときに通知する。</summary>
    public event Action<ControlRevokeReason>? Closed;

    /// <summary>取り次ぎメッセージを受け取る登録を一度だけ済ませる。</summary>
    protected async Task EnsureSubscribedAsync(CancellationToken cancellationToken)
    {
        await _subscriptionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Holds the subscriptions taken in this call. Anything still here in finally, after
        // dispose, cancellation or a failure, is disposed so a half-built set does not leak.
        var acquired = new List<IDisposable>();
        try
        {
            lock (LifecycleGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_subscribed) return;
            }
            foreach (var (method, handler) in Subscriptions())
            {
                acquired.Add(await Transport.SubscribeAsync(method, handler, cancellationToken)
                    .ConfigureAwait(false));
                // Rechecked after each await because Dispose may run meanwhile and cannot see this
                // pending list.
                lock (LifecycleGate) ObjectDisposedException.ThrowIf(_disposed, this);
                cancellationToken.ThrowIfCancellationRequested();
            }
            lock (LifecycleGate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Ownership moves to _subscriptions; clearing acquired keeps finally from
                // disposing them.
                _subscriptions.AddRange(acquired);
                acquired.Clear();
                _subscribed = true;
            }
        }
        finally
        {
            foreach (var subscription in acquired)
                DisposeSubscription(subscription);
            _subscriptionGate.Release();
        }
    }

    /// <summary>取り次ぎのメッセージ名と受け取り先の一覧。</summary>
    protected abstract List<(string Method, Action<JsonNode?> Handler)> Subscriptions();

    /// <summary>新しい制御を始める。直前までの終了理由を片づける。</summary>
    protected void Begin(ControlState state)
    {
        lock (LifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Invalidates every epoch captured by earlier operations.
            _operationEpoch++;
            State = state;
            ClosedReason = null;
            ClosedMessage = null;
        }
    }

    /// <summary>有効になった制御資格を差し込む。</summary>
    protected void AttachGrant(ControlGrant grant)
    {
        Grant = grant;
        // Becomes the start time of the audit entry written in Close.
        _openedAt = DateTimeOffset.UtcNow;
        State = ControlState.Active;
    }

    /// <summary>同じ制御の有効期限を更新する。</summary>
    protected void ExtendGrant(long expiresAtMs, long leaseVersion)
    {
        // Does nothing when no grant is attached, for example after Close has cleared it.
        if (Grant is not null)
            Grant = Grant with { ExpiresAtMs = expiresAtMs, LeaseVersion = leaseVersion };
    }

    /// <summary>制御を終える。画面と資格を片づけて、終わった理由を知らせる。</summary>
    public void Close(ControlRevokeReason reason, string? message = null)
    {
        lock (LifecycleGate)
        {
            // Idle means already closed or never begun, so repeated calls are no-ops and Closed
            // fires once per close.
            if (State == ControlState.Idle) return;
            _operationEpoch++;
            State = ControlState.Idle;
            ClosedReason = reason;
            ClosedMessage = message;
            // A teardown failure is only logged, so the grant is still cleared and audited and
            // Closed is still raised.
            try { OnTeardown(); }
            catch (Exception ex) { Log.Write("control-teardown", ex.Message); }
            var grant = Grant;
            Grant = null;
            if (grant is not null)
                Audit?.Append(new ControlAuditEntry(
                    grant.GrantId, grant.ShareId, grant.HostId, grant.GranteeId,
                    grant.Caps, _openedAt, DateTimeOffset.UtcNow, reason,
                    grant.ProtocolVersion, grant.WorkerEpoch, grant.RequestId));
            if (LockOnDisconnect && LockWorkstation is not null)
            {
                try { LockWorkstation(); }
                catch (Exception ex) { Log.Write("control-lock", ex.Message); }
            }
            // Handlers run on the closing thread while LifecycleGate is held.
            Closed?.Invoke(reason);
        }
    }

    /// <summary>制御を終え、見ている相手にも資格を取り上げたことを知らせる。</summary>
    public async Task CloseAsync(
        ControlRevokeReason reason,
        string? message = null,
        CancellationToken cancellationToken = default)
    {
        string? grantId;
        string? requestId;
        long workerEpoch;
        lock (LifecycleGate)
        {
            // Read before Close clears Grant; otherwise there would be nothing left to revoke.
            grantId = RevocableGrantId;
            requestId = RevocableRequestId;
            workerEpoch = RevocableWorkerEpoch;
            Close(reason, message);
        }
        // The network call runs after the lock is released, so it does not hold LifecycleGate.
        await RevokeAsync(grantId, requestId, workerEpoch, reason, cancellationToken)
            .ConfigureAwait(false);
    }
    /// <summary>相手に取り消しを知らせる。つながっていなければ何もしない。</summary>
    protected async Task RevokeAsync(
        string? grantId, string? requestId,
        long workerEpoch, ControlRevokeReason reason,
        CancellationToken cancellationToken = default)
    {
        if (!Transport.Connected) return;
        // Revocation needs at least one id. Errors from the call below are logged rather than
        // thrown.
        if (string.IsNullOrEmpty(grantId) && string.IsNullOrEmpty(requestId)) return;
        try
        {
            var request = new JsonObject { ["reason"] = ControlReasons.Code(reason) };
            // An empty grant id is written when only a request id is known.
            ControlEnvelope.Write(request, grantId ?? "", workerEpoch);
            if (!string.IsNullOrEmpty(requestId)) request["requestId"] = requestId;
            await Transport.CallAsync("control.revoke", request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Write("control-revoke", ex.Message); }
    }

    /// <summary>表示やボタンを畳む。派生ごとに足す。</summary>
    protected virtual void OnTeardown() { }

    public void Dispose()
    {
        IDisposable[] subscriptions;
        lock (LifecycleGate)
        {
            if (_disposed) return;
            // Setting the flag first makes a concurrent EnsureSubscribedAsync throw. Close still
            // runs because it checks only State.
            _disposed = true;
            _operationEpoch++;
            Close(ControlRevokeReason.Disconnected);
            subscriptions = _subscriptions.ToArray();
            _subscriptions.Clear();
            _subscribed = false;
        }
        // Disposed outside the lock.
        foreach (var subscription in subscriptions)
            DisposeSubscription(subscription);
    }

    /// <summary>
    /// Logs failures so one bad subscription does not stop the rest from being disposed.
    /// </summary>
    private void DisposeSubscription(IDisposable subscription)
    {
        try
        {
            subscription.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("control-unsubscribe", ex.Message);
        }
    }

    /// <summary>機能の名前の並びを、応答に載せる配列にする。</summary>
    protected static JsonArray CapsArray(ControlCapability caps)
        => [.. ControlCapabilities.Split(caps).Select(c => (JsonNode?)JsonValue.Create(c))];
}
