/*
 * Small records and one class hold values tied to a session: account, token, connection, community
 * and generation. SurfaceContext compares its captured values with the window's current fields.
 * Each check builds on the narrower one before it, going from session to community to the open
 * modal or drawer. Two records override ToString so a list control shows a readable label.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cydario.Core;
using Cydario.Core.Media;
using Microsoft.Win32;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    private record SoundChoice(NotificationTone Tone, string Name)
    {
        /// <summary>
        /// Returning only Name makes a WPF items control holding these records display the name
        /// instead of the record's generated text.
        /// </summary>
        public override string ToString() => Name;
    }
    /// <summary>
    /// Record equality spans all seven members, so two keys match only when every one of them is
    /// equal.
    /// </summary>
    private sealed record SocialMutationKey(
        int AccountId,
        string Token,
        ServerConnection Connection,
        long Generation,
        string Server,
        int TargetId,
        string Action);
    private sealed record ReceiveSample(
        string? Resolution,
        double? Fps,
        double? MegabitsPerSecond,
        double? LossPercent,
        long SampledAt,
        DateTimeOffset UpdatedAt);
    private sealed record SettingsContext(
        int AccountId,
        int CommunityId,
        ServerConnection Connection,
        string Name);
    private sealed class SlowModeView
    {
        public (
            ServerConnection Connection,
            long Generation,
            int AccountId,
            int CommunityId,
            int ChannelId,
            bool SlashCommands
        )? Scope;
        public long Deadline;
        public long NextRead;
        public int ReadVersion;
        public int Channel;
        public int Root;
        public int Interval;
        public bool Reading;
    }
    private sealed record SurfaceContext(
        int AccountId,
        string Token,
        ServerConnection Connection,
        int CommunityId,
        Border? Modal,
        int DrawerGeneration)
    {
        /// <summary>
        /// The connection is compared by reference, so a new ServerConnection with the same token
        /// counts as a different session.
        /// </summary>
        public bool SameSession(MainWindow owner) =>
            owner._ownId == AccountId
            && owner._token == Token
            && ReferenceEquals(owner._server, Connection);
        public bool SameScope(MainWindow owner) =>
            SameSession(owner) && owner._communityId == CommunityId;
        public bool ModalCurrent(MainWindow owner) =>
            Modal is not null
            && SameScope(owner)
            && ReferenceEquals(owner._modalHost, Modal);
        /// <summary>
        /// This is false while DrawerPanel is hidden, even when the generation still matches.
        /// </summary>
        public bool DrawerCurrent(MainWindow owner) =>
            SameScope(owner)
            && owner._drawerGeneration == DrawerGeneration
            && owner.DrawerPanel.Visibility == Visibility.Visible;
        /// <summary>
        /// The window that captured this context; CaptureSurfaceContext sets it.
        /// </summary>
        public MainWindow? Owner { get; init; }
        /// <summary>
        /// Still the surface captured here: same session and community, no other modal opened in
        /// place of the captured one and no drawer opened or closed since. A modal that has only
        /// closed still counts; callers that need it open also compare their modal version.
        /// </summary>
        public bool IsCurrent() =>
            Owner is { } owner
            && SameScope(owner)
            && (owner._modalHost is null || ReferenceEquals(owner._modalHost, Modal))
            && owner._drawerGeneration == DrawerGeneration;
        /// <summary>
        /// Shows the failure as a notice, only while this surface is still current.
        /// </summary>
        public void Explain(Exception exception)
        {
            if (IsCurrent()) Owner!.Notice(UserError.Format(exception));
        }
    }
    private sealed record ThreadDirectoryFilter(string Value, string Label)
    {
        /// <summary>
        /// Label is the shown text, while Value stays available to code that reads the selected
        /// item.
        /// </summary>
        public override string ToString() => Label;
    }
}
