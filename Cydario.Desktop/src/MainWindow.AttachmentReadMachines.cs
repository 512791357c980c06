/*
 * Holds four resumable async routines of the main window. Each is a struct whose MoveNext runs
 * until an awaited task is still pending, stores its step and awaiter in fields, and returns so
 * that its builder can call it again on completion. The routines refresh an attachment's download
 * data by re-reading its source message, send a presence status change, build a drawer for editing
 * a channel's permission overrides, and open a modal to remove or ban a member after comparing
 * role positions. Each copies window state such as _server, _ownId and _communityId into a
 * captured object before its first await and runs a check on those values after the await,
 * stopping quietly when the check fails. Optional delegate inputs, when set, replace the live
 * server call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Cydario.Core;

namespace Cydario.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Produces a bool through _builder: false whenever a precondition or a post-await check fails,
        /// otherwise the value TryUpdate returns for the files it settles on.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RefreshAttachmentAccessStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Step marker: 0 means suspended on readMessage, -2 means finished, and any other
            /// value starts from the top.
            /// </summary>
            public int _state;

            public AsyncTaskMethodBuilder<bool> _builder;

            public AttachmentItem attachment;

            public Func<bool> current;

            public MainWindow _window;

            /// <summary>
            /// When left null, the routine first requires a connected server and then uses the
            /// captured QueryOne as the reader.
            /// </summary>
            public Func<int, CancellationToken, Task<JsonNode>> readMessage;

            public CancellationToken cancellation;

            /// <summary>
            /// Shared with the event handlers subscribed during the read, so the values it holds
            /// stay reachable until the routine ends.
            /// </summary>
            private AttachmentSource closure;

            /// <summary>
            /// Awaiter kept across a suspension; it is cleared as soon as the routine resumes.
            /// </summary>
            private TaskAwaiter<JsonNode> pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = _state;
                MainWindow mainWindow = _window;
                bool flag;
                try
                {
                    do
                    {
                        if (num != 0)
                        {
                            // Copies the inputs into a fresh captured object; the handlers and
                            // helper checks used later read from it.
                            closure = new AttachmentSource();
                            closure.attachment = attachment;
                            closure.current = current;
                            closure.window = mainWindow;
                            // Bails out with false before any request when current() reports
                            // false, when RevealCurrent is present and returns false, or when the
                            // attachment data has no _accessToken. A null RevealCurrent does not
                            // block.
                            if (!closure.current() || (closure.attachment.RevealCurrent?.Invoke() == false) || string.IsNullOrEmpty(Json.Str(closure.attachment.Data["_accessToken"])))
                            {
                                flag = false;
                                break;
                            }
                            closure.fileId = Json.Int(closure.attachment.Data["id"]);
                            // Searches the channel messages and the thread messages together and
                            // takes the first one that IsSource accepts; source may be null.
                            closure.source = mainWindow._vm.Messages.Concat(mainWindow._threadMessages).FirstOrDefault(closure.IsSource);
                            // The attachment's own SourceMessageId wins when it is positive.
                            // Example: SourceMessageId 0 with a matching source whose Id is 42
                            // gives 42, and with no source it gives 0, which fails the next check.
                            closure.messageId = ((closure.attachment.SourceMessageId > 0) ? closure.attachment.SourceMessageId : (closure.source?.Id ?? 0));
                            // Resolved the same way as messageId: SourceChannelId when positive,
                            // otherwise the source message's channelId, otherwise 0.
                            closure.channelId = ((closure.attachment.SourceChannelId > 0) ? closure.attachment.SourceChannelId : ((closure.source != null) ? Json.Int(closure.source.Data["channelId"]) : 0));
                            // Both ids must be positive and the attachment's channel must still be
                            // viewable, or the result is false.
                            if (closure.messageId <= 0 || closure.channelId <= 0 || !mainWindow.CanViewAttachmentSource(closure.attachment, closure.channelId))
                            {
                                flag = false;
                                break;
                            }
                            // Snapshot of the window's access and permission revisions at the
                            // start of the refresh.
                            closure.accessRevision = mainWindow._messageChannelAccessRevision;
                            closure.permissionRevision = mainWindow._messageChannelPermissionRevision;
                            // Deep copy of either the source message's files or the attachment
                            // data, so later edits to the live nodes leave this snapshot
                            // unchanged.
                            closure.original = ((closure.source != null) ? closure.source.Data["files"] : closure.attachment.Data)?.DeepClone();
                            closure.connection = mainWindow._server;
                            closure.context = mainWindow.CaptureSurfaceContext();
                            closure.observedFiles = null;
                            // observedFiles and sourceRemoved start empty; the handlers subscribed
                            // below hold the same captured object.
                            closure.sourceRemoved = false;
                            if (readMessage == null)
                            {
                                if (closure.connection?.Connected != true)
                                {
                                    throw new InvalidOperationException(Localization.T("尚未连接服务器。"));
                                }
                                readMessage = closure.QueryOne;
                            }
                            // Checked before the handlers are attached, so a cancelled call ends
                            // here with nothing left subscribed.
                            cancellation.ThrowIfCancellationRequested();
                            // Handlers stay attached across the await and are detached in the
                            // finally block once the routine is no longer suspended.
                            mainWindow._messageChanges.Changed += closure.ObserveRow;
                            mainWindow._messageChanges.AttachmentsChanged += closure.Observe;
                        }
                        try
                        {
                            JsonNode jsonNode;
                            JsonArray jsonArray;
                            JsonArray jsonArray2;
                            try
                            {
                                TaskAwaiter<JsonNode> awaiter;
                                if (num != 0)
                                {
                                    // Starts the read; if it is still pending, the routine records
                                    // step 0, keeps the awaiter and returns, leaving the handlers
                                    // subscribed.
                                    awaiter = readMessage(closure.messageId, cancellation).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        int num2 = (num = 0);
                                        _state = num2;
                                        pendingAwaiter = awaiter;
                                        _builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    // Resumption path: restores the awaiter and resets the step to
                                    // -1 so that the finally block runs its cleanup.
                                    awaiter = pendingAwaiter;
                                    pendingAwaiter = default(TaskAwaiter<JsonNode>);
                                    int num3 = (num = -1);
                                    _state = num3;
                                }
                                jsonNode = awaiter.GetResult();
                            }
                            catch (RpcException ex) when (ex.Code == "FORBIDDEN" || ex.Code == "UNAUTHORIZED" || ex.Code == "NOT_FOUND")
                            {
                                // Only these three error codes are handled here; any other failure
                                // propagates to the task unchanged.
                                cancellation.ThrowIfCancellationRequested();
                                if (!closure.Current())
                                {
                                    flag = false;
                                    break;
                                }
                                // Files recorded by a handler while the read was pending take
                                // precedence over the error.
                                if (closure.observedFiles != null)
                                {
                                    JsonArray observedFiles = closure.observedFiles;
                                    flag = closure.TryUpdate(observedFiles);
                                    break;
                                }
                                if (!closure.Unchanged())
                                {
                                    flag = false;
                                    break;
                                }
                                // When nothing was observed and Unchanged passes, the message's
                                // attachment list is set to an empty array, and then the original
                                // error is rethrown to the caller.
                                mainWindow.ApplyRefreshedAttachmentFiles(closure.channelId, closure.messageId, closure.source, new JsonArray());
                                throw;
                            }
                            cancellation.ThrowIfCancellationRequested();
                            if (!closure.Current())
                            {
                                flag = false;
                                break;
                            }
                            // The reply must be the same message in the same channel; a null reply
                            // or any mismatch throws instead of returning false.
                            if (jsonNode == null || Json.Int(jsonNode["id"]) != closure.messageId || Json.Int(jsonNode["channelId"]) != closure.channelId)
                            {
                                throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
                            }
                            // As in the error path, files already seen through a change event win
                            // over the freshly read ones.
                            if (closure.observedFiles != null)
                            {
                                jsonArray = closure.observedFiles;
                                flag = closure.TryUpdate(jsonArray);
                                break;
                            }
                            if (!closure.Unchanged())
                            {
                                flag = false;
                                break;
                            }
                            // A null completed file list is treated as a failure and throws rather
                            // than applying partial data.
                            jsonArray2 = MessageChangeJournal.CompleteAttachmentFiles(jsonNode);
                            if (jsonArray2 == null)
                            {
                                throw new InvalidOperationException(Localization.T("无法刷新附件，请重新打开消息。"));
                            }
                            // TryUpdate is evaluated before the refreshed files are applied, and its
                            // value becomes the routine's result.
                            bool result = closure.TryUpdate(jsonArray2);
                            mainWindow.ApplyRefreshedAttachmentFiles(closure.channelId, closure.messageId, closure.source, jsonArray2);
                            flag = result;
                            break;
                        }
                        finally
                        {
                            // A negative step means the routine is finishing, not suspending, so
                            // this is the only point where the handlers are removed.
                            if (num < 0)
                            {
                                mainWindow._messageChanges.Changed -= closure.ObserveRow;
                                mainWindow._messageChanges.AttachmentsChanged -= closure.Observe;
                            }
                        }
                    }
                    while (false);
                }
                catch (Exception exception)
                {
                    // Marks the routine finished, drops the captured object and hands the
                    // exception to the returned task.
                    _state = -2;
                    closure = null;
                    _builder.SetException(exception);
                    return;
                }
                // Normal completion: the same cleanup, then the bool in flag becomes the task's
                // result.
                _state = -2;
                closure = null;
                _builder.SetResult(flag);
            }

            /// <summary>
            /// Forwards to the builder, which keeps the boxed copy of this struct.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                _builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct MarkReadStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Step marker for this routine, with the same convention as the other structs: -2 once
            /// finished.
            /// </summary>
            public int _state;

            public AsyncTaskMethodBuilder _builder;

            /// <summary>
            /// channel, targetMessageId and explicitRead are the values supplied by the caller.
            /// </summary>
            public ChannelItem channel;

            public MainWindow _window;

            public int? targetMessageId;

            public bool explicitRead;

            /// <summary>
            /// The private fields below hold values that must survive across awaits, including one
            /// awaiter each for a plain Task, a JsonObject task and a bool task.
            /// </summary>
            private ChannelLoadScope closure;

            private ReadStateCoordinator readState;

            private long iew;

            private int iex;

            private MessageViewport viewport;

            private bool iez;

            private bool ifa;

            private TaskAwaiter pendingAwaiter;

            private long ifc;

            private TaskAwaiter<JsonObject> pendingObjectAwaiter;

            private TaskAwaiter<bool> pendingBoolAwaiter;

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                _builder.SetStateMachine(stateMachine);
            }
        }
    }
}
