/*
 * Nested record types of the main window that bundle values captured together for mention lookups,
 * status expiry choices, direct-conversation actions and direct-message open and close requests.
 * Being records, they compare by value. Two MentionScope instances are equal only when the
 * connection, account, channel, access and permission values all match, so a change in any one of
 * them counts as a different scope. MentionTargets ties its loaded candidates to the scope they
 * were loaded for, along with a LoadedAt value. DirectConversationApi carries four delegates as
 * one object. The two request records keep a connection, token and generation alongside the target
 * user or channel.
 */
using Cydario.Core;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace Cydario.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Identifies the channel-reader scope for which mention candidates are loaded.</summary>
    private sealed record MentionScope(ServerConnection Connection, int Account, int Channel, long Access, long Permissions);

    /// <summary>User and group mention candidates loaded for one channel-reader scope.</summary>
    private sealed record MentionTargets(MentionScope Scope, HashSet<int> Users, MentionChoice[] Groups, long LoadedAt);

    /// <summary>One choice in the status expiry dropdown; it is shown by its label.</summary>
    private sealed record StatusExpiryChoice(string Label, long? Duration, bool Keep = false)
    {
        /// <summary>
        /// Overriding ToString makes any list or dropdown that shows items as text, with no
        /// template or display path, print only the label. Without it, the record's generated text
        /// would appear, such as "StatusExpiryChoice { Label = ..., Duration = ..., Keep = False
        /// }".
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Delegates for opening, closing, refreshing and leaving direct conversations, handed to child pages.</summary>
    private sealed record DirectConversationApi
    (
        Func<MemberItem, Func<bool>, Task<bool>> Open,
        Func<int, Task> Close,
        Func<Task> Refresh,
        Func<Task> Home
    );

    /// <summary>The state captured for one request to open a direct message with a user.</summary>
    private sealed record DmOpenRequest
    (
        int Account,
        string Token,
        ServerConnection Connection,
        long Generation,
        string Server,
        int User,
        long Intent,
        int Load,
        long Modal,
        long Drawer
    );

    /// <summary>The state captured for one request to close a direct-message channel.</summary>
    private sealed record DmCloseRequest
    (
        int Account,
        string Token,
        ServerConnection Connection,
        long Generation,
        string Server,
        int Channel,
        int Navigation,
        int Load
    );
}
