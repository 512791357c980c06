/*
 * Declares nested helper types for the window. Most are records that bundle delegates for server
 * queries, mutations and actions, so callers pass one object instead of separate functions. Two
 * small classes hold mutable state: a poll refresh slot and an event cover draft. Two display
 * records return their label from ToString. A cancellation exception carries an attempt number.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial record ManagementApi;
    private sealed class PollRefreshSlot
    {
        /// <summary>
        /// Plain fields with no locking or logic of their own, so the code that shares a slot
        /// decides how Scheduled and Version change.
        /// </summary>
        public bool Scheduled;
        public long Version;
    }

    private sealed record PrivateCallUiActions(Func<string, JsonObject, Task<JsonNode>> Mutate, Func<ChannelItem, Task<bool>> Join);
    private sealed record ProfileActionApi(
        Func<int, string, Func<bool>, Task> Relationship,
        Func<MemberItem, Func<bool>, Task<bool>> OpenDm,
        Action Edit,
        Action<int> Manage);
    private sealed record DiscussionOrigin(int Channel, int Root, int Message, FrameworkElement Opener, MessageViewport Viewport);
    private sealed class EventCoverDraft
    {
        public BitmapSource Image;
        public bool Dirty;
        public bool Remove;
        /// <summary>
        /// Object initializers must set View and Accept; Image starts null and Dirty and Remove
        /// start false.
        /// </summary>
        public required StackPanel View;
        public required Action<JsonNode> Accept;
    }
    private sealed record EventZone(string Id, string Label)
    {
        /// <summary>
        /// Overriding the record's generated ToString makes WPF list controls without a template
        /// show Label.
        /// </summary>
        public override string ToString() => Label;
    }
    private sealed record EventPlace(string Kind, int? ChannelId, string Label)
    {
        public override string ToString() => Label;
    }
    private sealed record EventApi(
        Func<string, JsonObject, Task<JsonNode>> Query,
        Func<string, JsonObject, Task<JsonNode>> Mutate);

    /// <summary>
    /// Deriving from OperationCanceledException means catch blocks for that type also catch this
    /// one, and Attempt keeps the number it was built with.
    /// </summary>
    private sealed class ServerAccessCanceledException(long attempt) : OperationCanceledException
    {
        public long Attempt { get; } = attempt;
    }

    private sealed record ServerAccessApi(
        Func<ServerConnection, string, Task<JsonNode>> Connect,
        Func<ServerConnection, Task> Dispose);
}
