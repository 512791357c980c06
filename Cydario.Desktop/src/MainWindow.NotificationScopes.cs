/*
 * Builds and runs the forward-message picker. ForwardSession renders the filterable list of target
 * channels and threads and keeps a selection of at most five destinations. It prunes that
 * selection when messages are deleted or access is lost, and pauses and re-runs a send batch when
 * the server connection is replaced. Small handler classes hold the per-row, per-chip and
 * per-attempt state that the WPF event handlers need, and each points back to the session. Every
 * handler first asks the session whether it is still current. ForwardNavigation and
 * NotificationScope do the same check by comparing generation counters they captured earlier with
 * the window's present values.
 */
#pragma warning disable CS1591, CS8600, CS8602, CS8603, CS8604, CS8625
namespace Cydario.Desktop
{
    using Cydario.Core;
    using Localization = Cydario.Core.Localization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Border = System.Windows.Controls.Border;
    using Button = System.Windows.Controls.Button;
    using ComboBox = System.Windows.Controls.ComboBox;
    using ContentControl = System.Windows.Controls.ContentControl;
    using Control = System.Windows.Controls.Control;
    using FontFamily = System.Windows.Media.FontFamily;
    using Grid = System.Windows.Controls.Grid;
    using Image = System.Windows.Controls.Image;
    using ListBox = System.Windows.Controls.ListBox;
    using Orientation = System.Windows.Controls.Orientation;
    using Panel = System.Windows.Controls.Panel;
    using TextBox = System.Windows.Controls.TextBox;
    using Point = System.Windows.Point;
    using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
    using Stretch = System.Windows.Media.Stretch;
    using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
    using UserControl = System.Windows.Controls.UserControl;
    using Window = System.Windows.Window;

    public partial class MainWindow
        : Window
    {
        #region FORWARD MESSAGE

        private sealed class NotificationScope
        {
            public SurfaceContext origin;
            public MainWindow window;
            public long generation;
            public string server;
            public Func<bool> stillCurrent;
            public string key;
            public bool channel;
            public int id;

            /// <summary>
            /// The scope, account generation and server must all match. The optional stillCurrent
            /// callback is then consulted, and a missing callback counts as current.
            /// </summary>
            internal bool IsCurrent()
            {
                if (origin.SameScope(window) && generation == window._cloudAccountGeneration && server == window._settings.Server)
                    return stillCurrent?.Invoke() ?? true;
                return false;
            }
        }

        private sealed partial class NotificationModeScope
        {
            public MessageNotificationMode? mode;
            public NotificationScope scope;
        }
        #endregion
    }
}
#pragma warning restore CS1591, CS8600, CS8602, CS8603, CS8604, CS8625
