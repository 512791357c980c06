/*
 * Declares small immutable records nested in MainWindow that carry display choices and view state,
 * some with text overrides for on-screen display.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using HtmlAgilityPack;
using Cydario.Core;
using Cydario.Core.Media;
using Cydario.Control;
using Cydario.Control.Windows;
using Form = System.Windows.Forms.Form;
using Screen = System.Windows.Forms.Screen;
using SipSorceryMedia = SIPSorceryMedia.Abstractions;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        private sealed record MentionChoice(int Id, string Name, string Kind)
        {
            /// <summary>
            /// A null Kind gives just the name; otherwise the kind is appended in brackets, e.g.
            /// Name "docs", Kind "channel" gives "@ docs [channel]".
            /// </summary>
            public string DisplayName => Kind is null ? $"@ {Name}" : $"@ {Name} [{Kind}]";
        }

        private record LanguageOption(string Id, string Name)
        {
            /// <summary>
            /// Returns only Name instead of the record's default member listing, so list controls
            /// showing items by ToString display the name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
        private sealed record SharedControlRegion(CaptureSource Source, int X, int Y, int Width, int Height);
        /// <summary>
        /// Only AtLatest is required; omitted values default to no message, zero positions and not
        /// detached.
        /// </summary>
        private sealed record MessageViewport(bool AtLatest, int? MessageId = null, double Top = 0, double Offset = 0, bool Detached = false);
        private record SoundChoice(NotificationTone Tone, string Name)
        {
            /// <summary>
            /// Shows just Name, as in LanguageOption.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
