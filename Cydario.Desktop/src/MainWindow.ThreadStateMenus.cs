/*
 * Loads a discussion thread's state from the server, applies updates to it and builds its
 * context-menu entries. RefreshAsync discards responses that a newer read or a permission change
 * has overtaken. UpdateAsync sends a mutation carrying the loaded revision, then refreshes and
 * rethrows any failure. ThreadManagementMenu and ThreadTagMenu read the loaded state to build
 * follow, archive, lock and tag items, and route every change through UpdateAsync. The other
 * classes check that the window's scope, server and account are still the same before they act, or
 * match group rows.
 */
using Cydario.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Formats.Asn1;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using static Cydario.Core.Localization;
namespace Cydario.Desktop;
public partial class MainWindow {
	private sealed class GroupChannelMatch {
		public int channelId;
		public GroupChannelMatch() {
		}

		/// <summary>
		/// A null row never matches. Both the channel id and the kind "group" must agree.
		/// </summary>
		internal bool Matches(JsonNode? row) => row!=null&&Json.Int(row["channelId"])==channelId&&Json.Str(row["kind"])=="group";
	}

	private sealed partial class GroupCreateForm {
		public long account;
		public long modal;
		public bool invalid;
		public bool busy;
		public TextBox? name;
		public ListBox? list;
		public TextBlock? error;
		public Button? create;
		public GroupApi api = default!;
		public DispatcherTimer timer = default!;
		public MainWindow.SurfaceContext context = default!;
		public MainWindow owner = null!;
		public string server = null!;
		public Func<int, bool>? isCurrentRequest;
		public GroupCreateForm() {
		}
		/// <summary>
		/// Stale once the session, server or cloud account generation changes.
		/// </summary>
		internal bool IsCurrent() => context.SameSession(owner) &&
			server==owner._settings.Server && account==owner._cloudAccountGeneration;
	}
}
