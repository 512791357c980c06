/*
 * Abstracts a JSON transport addressed by path, with a connection flag, calls that may return
 * null, and subscriptions delivered through a handler.
 */
using System.Text.Json.Nodes;
namespace Cydario.RemoteControl;
public interface IControlTransport
{
    bool Connected { get; }
    Task<JsonNode?> CallAsync(string path, JsonNode input, CancellationToken cancellationToken = default);
    Task<IDisposable> SubscribeAsync(string path, Action<JsonNode?> handler, CancellationToken cancellationToken = default);
}
