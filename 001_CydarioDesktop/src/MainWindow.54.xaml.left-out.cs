// Left out of the build (see the README): MainWindow members from MainWindow.54.xaml.cs that nothing calls and that
// need more than small mends (names no file holds). Kept here unchanged so that no line of the first commit is lost.
using System.Buffers.Binary;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using System.Buffers;
using System.Security.Cryptography;
using Cydario.Core;
using HtmlAgilityPack;
using Microsoft.Win32;
using SIPSorceryMedia.Abstractions;
using XamlAnimatedGif;

namespace Cydario.Desktop;

public partial class MainWindow
{
	private async System.Threading.Tasks.Task RestorePrivateCallAsync(ServerConnection connection)
	{
		// Stays false unless restore completes; a NOT_FOUND from the outer steps leaves it false.
		_privateCallsAvailable = false;
		try
		{
			await connection.SubscribeAsync("calls.onChange", delegate(JsonNode n)
			{
				// Applied on the UI thread and only when the epoch equals the stored call's. Two
				// missing epochs also compare equal.
				Dispatcher.Invoke(delegate
				{
					string epoch = n["_callEpoch"]?.ToString();
					if (epoch == _privateCall?["_callEpoch"]?.ToString())
					{
						_privateCall = n.DeepClone();
						UpdateCallPanel(render: true);
					}
				});
			});
			JsonNode snapshot = _privateCall?.DeepClone();
			// Resumes only an active call whose channel is the desired voice channel.
			if (((snapshot == null) ? null : Json.Str(snapshot["state"], "")) == "active" && _desiredVoiceChannel?.Id == Json.Int(snapshot["channelId"], 0))
			{
				bool missing = false;
				try
				{
					JsonNode resumed = await connection.MutateAsync("calls.resume", new
					{
						callId = Json.Str(snapshot["id"], "")
					});
					if (_server != connection)
						return;
					await ReceivePrivateCallAsync(resumed);
				}
				catch (RpcException ex) when (ex.Code == "NOT_FOUND" || ex.Code == "CONFLICT")
				{
					missing = true;
				}
				if (missing)
				{
					if (_server != connection)
						return;
					// The copy drops the epoch and revision markers and is marked ended, so the
					// call is closed locally.
					JsonNode ended = snapshot.DeepClone();
					ended.AsObject().Remove("_callEpoch");
					ended.AsObject().Remove("_callRevision");
					ended["state"] = "ended";
					await ReceivePrivateCallAsync(ended);
				}
			}
			// If a call change arrives during the query, the counter differs and the local call is
			// not ended.
			long callSnapshot = _privateCallChanges;
			JsonNode current = await connection.QueryAsync("calls.current");
			if (_server != connection)
				return;
			if (current != null)
			{
				await ReceivePrivateCallAsync(current);
			}
			else if (_privateCall != null && callSnapshot == _privateCallChanges)
			{
				JsonNode endedCall = _privateCall.DeepClone();
				endedCall.AsObject().Remove("_callEpoch");
				endedCall.AsObject().Remove("_callRevision");
				endedCall["state"] = "ended";
				await ReceivePrivateCallAsync(endedCall);
			}
			_privateCallsAvailable = true;
		}
		catch (RpcException ex) when (ex.Code == "NOT_FOUND")
		{
		}
	}
}
