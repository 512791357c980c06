/*
 * Immutable record of one control grant, checked against the clock by IsExpired and against
 * incoming envelopes by MatchesEnvelope.
 */
namespace Cydario.RemoteControl;

/// <summary>制御資格。</summary>
public sealed record ControlGrant(
    string GrantId,  // 資格のしるし。終了時の監査と無効化に使う
    string ShareId,  // この制御の元になった共有のしるし
    string HostId,   // 見られる側の端末。監査に残す
    string GranteeId, // 見る側の端末。監査に残す
    ControlCapability Caps, // 許す操作
    string KeySpace, // 周期鍵の空間
    long OpenedAtMs, // 開始した刻み
    long ExpiresAtMs, // 失効する刻み。0 は期限なし
    string RequestId = "",
    long WorkerEpoch = 0,
    long LeaseVersion = 0,
    int ProtocolVersion = 2,
    string Encoding = "plain",
    string HostConnectionId = "",
    string ViewerConnectionId = "")
{
    /// <summary>刻みを渡して、期限が切れたかを調べる。</summary>
    public bool IsExpired(long nowMs) => ExpiresAtMs > 0 && nowMs >= ExpiresAtMs;
    /// <summary>
    /// An empty GrantId never matches, even against an empty grantId. The id comparison is ordinal,
    /// and the worker epoch must also be equal.
    /// </summary>
    public bool MatchesEnvelope(string grantId, long workerEpoch)
        => GrantId.Length > 0 && string.Equals(GrantId, grantId, StringComparison.Ordinal)
           && WorkerEpoch == workerEpoch;
}
