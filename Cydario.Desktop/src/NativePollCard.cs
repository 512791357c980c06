/*
 * Shows one poll as a card that rebuilds all of its controls from stored state on every Render.
 * That state is the decoded poll, the user's unsent ticks, a busy flag and an error.
 * InitializeAsync stores the read, vote, end and voter-list callbacks, then runs the read through
 * ExecuteAsync. ExecuteAsync runs one operation at a time and passes each reply to Apply. A
 * generation counter is bumped on initialize, on loss of access and on unload. Any reply or error
 * that comes back after the counter moved is dropped. UpdateSummary merges pushed summaries but
 * keeps the user's own selection and rights.
 */
using System.Text.Json.Nodes;
using System.Windows; using System.Windows.Automation; using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public sealed class NativePollCard : Border
{
    /// <summary>
    /// Cleared and refilled on every Render, so controls added here, such as the end confirmation
    /// panel, last only until the next render.
    /// </summary>
    readonly StackPanel _body = new();
    /// <summary>
    /// One-shot timer that Render schedules for the poll's expiry, so an open card redraws itself
    /// as closed.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _expiry = new();
    /// <summary>
    /// Option ids ticked but not yet sent. Apply resets them to the saved selection unless it is
    /// keeping a pending change.
    /// </summary>
    readonly HashSet<int> _draft = [];
    PollView? _state;
    Func<Task<JsonNode?>>? _read;
    Func<Task<JsonNode?>>? _end;
    Func<int[], int[], Task<JsonNode?>>? _vote;
    Func<int, Task>? _voters;
    /// <summary>
    /// ExecuteAsync captures this before awaiting. If it has changed meanwhile, the result, the
    /// error and the busy reset are all skipped.
    /// </summary>
    long _generation;
    bool _busy;
    bool _results;
    string? _error;
    public PollView? State => _state;

    public void UpdateSummary(JsonNode? summary)
    {
        // An InvalidOperationException from decoding is shown as the card's error instead of
        // escaping to the caller.
        try { Apply(summary, true, true); Render(); }
        catch (InvalidOperationException ex) { _error = UserError.Format(ex); Render(); }
    }
    public void InvalidateAccess()
    {
        // Orphans any running operation, and clearing _busy lets the controls render at once. The
        // poll stays visible, but voting and ending are switched off.
        _generation++;
        _busy = false;
        if (_state is not null) _state = _state with { CanVote = false, CanEnd = false };
        Render();
    }
    public NativePollCard()
    {
        MaxWidth = 440; HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        MinWidth = 230; Padding = new Thickness(14); Margin = new Thickness(0, 8, 0, 8);
        CornerRadius = new CornerRadius(10); SetResourceReference(BackgroundProperty, "PanelBrush");
        Child = _body;
        // Stopping first makes each tick fire once. Render restarts the timer only while the poll
        // is still open.
        _expiry.Tick += (_, _) => { _expiry.Stop(); Render(); };
        // Once unloaded, a late reply can no longer touch the card.
        Unloaded += (_, _) => { _expiry.Stop(); _generation++; _busy = false; };
    }
    public async Task InitializeAsync(JsonNode? summary, Func<Task<JsonNode?>> read,
        Func<int[], int[], Task<JsonNode?>> vote, Func<Task<JsonNode?>> end, Func<int, Task> voters,
        bool preserveDraft = false)
    {
        // A read still running from an earlier call is ignored and cannot keep _busy set for this
        // one.
        _generation++; _busy = false; _read = read; _vote = vote; _end = end; _voters = voters;
        if (!preserveDraft) { _state = null; _draft.Clear(); _results = false; }
        _error = null;
        // The inline summary fills the card while the read runs. Its revision also becomes the
        // floor below which Apply drops the read's result.
        if (summary is not null)
            try { Apply(summary, preserveDraft, true); }
            catch (InvalidOperationException ex) { _error = UserError.Format(ex); }
        await ExecuteAsync(read, preserveDraft);
    }
    long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    void Apply(JsonNode? value, bool preserveDraft = false, bool summary = false)
    {
        var decoded = PollView.Read(value);
        // Only strictly older revisions are skipped. An equal revision replaces the state.
        if (_state is not null && decoded.Revision < _state.Revision) return;
        // Summaries carry no per-user data, so the current selection and permissions are carried
        // over.
        if (summary && _state is not null)
            decoded = decoded with { SelectedOptionIds = _state.SelectedOptionIds,
                CanVote = _state.CanVote, CanEnd = _state.CanEnd };
        // A draft is kept only if it differs from the saved selection and the incoming data leaves
        // that selection unchanged.
        bool restorePending = preserveDraft && _state is not null &&
            !_draft.SetEquals(_state.SelectedOptionIds) &&
            _state.SelectedOptionIds.SetEquals(decoded.SelectedOptionIds);
        _state = decoded;
        // Drops ticks on options that no longer exist. For example, saved {1}, draft {2,3} and
        // incoming options 1 and 3 give draft {3}.
        if (restorePending) _draft.IntersectWith(decoded.Options.Select(o => o.Id));
        else { _draft.Clear(); _draft.UnionWith(decoded.SelectedOptionIds); }
    }
    /// <summary>
    /// Returns at once, running nothing, while another operation is busy. The finally block clears
    /// _busy only for the current generation, because a newer operation owns the flag otherwise.
    /// </summary>
    async Task ExecuteAsync(Func<Task<JsonNode?>> operation, bool preserveDraft = false)
    {
        if (_busy) return; long generation = _generation; _busy = true; _error = null; Render();
        try
        {
            var value = await operation();
            if (generation != _generation) return;
            // A null reply is turned into an error so the catch below shows a message.
            if (value is null) throw new InvalidOperationException(Localization.T("无法读取投票，请刷新重试。"));
            Apply(value, preserveDraft);
        }
        catch (Exception ex)
        {
            if (generation != _generation) return;
            _error = UserError.Format(ex);
            // The poll can't be shown at all, so Render falls back to the unavailable text plus
            // this error.
            if (ex is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" })
            {
                _state = null; _draft.Clear();
                return;
            }
            // On conflict the poll is re-read without preserveDraft, so the draft resets to the
            // server's selection. A failing re-read is handled like the first failure.
            if (ex is RpcException { Code: "CONFLICT" } && _read is not null)
            {
                try
                {
                    var refreshed = await _read();
                    if (generation == _generation && refreshed is not null)
                    {
                        Apply(refreshed);
                        _error = Localization.T("投票状态已变化，已刷新你的选择。请检查后再提交。");
                    }
                    return;
                }
                catch (Exception refreshError)
                {
                    if (generation == _generation)
                    {
                        _error = UserError.Format(refreshError);
                        if (refreshError is RpcException { Code: "FORBIDDEN" or "NOT_FOUND" })
                        {
                            _state = null; _draft.Clear();
                        }
                    }
                    return;
                }
            }
        }
        finally { if (generation == _generation) { _busy = false; Render(); } }
    }
    /// <summary>
    /// The click handlers close over the state snapshot taken here, so they act on the poll as it
    /// was drawn.
    /// </summary>
    void Render()
    {
        _expiry.Stop(); _body.Children.Clear();
        var state = _state;
        if (state is null)
        {
            _body.Children.Add(UiKit.Text(_busy ? Localization.T("正在加载投票…") : Localization.T("投票暂时不可用。"), 13, "#F2F3F5"));
            // The refresh button is offered here only without an error, because RenderError adds
            // its own.
            if (!_busy && _read is not null && _error is null)
                UiKit.Button(_body, Localization.T("刷新投票"), () => ExecuteAsync(_read));
            RenderError(); return;
        }
        // Results show if the user asked for them, the poll has closed, or the user has already
        // voted.
        bool closed = state.IsClosed(Now); bool showResults = _results || closed || state.SelectedOptionIds.Count > 0;
        var body = UiKit.Text(state.Question, 16, "#F2F3F5", true);
        body.SetResourceReference(TextBlock.FontSizeProperty, "MessageFontSize");
        _body.Children.Add(body);
        _body.Children.Add(UiKit.Text(string.Format("{0} · {1} · {2}", state.AllowMultiple ? Localization.T("多选投票") : Localization.T("单选投票"), Localization.T("非匿名"), closed ? Localization.T("已结束") : Localization.F("截止 {0}", DateTimeOffset.FromUnixTimeMilliseconds(state.ExpiresAt).ToLocalTime().ToString("g"))), 11, "#949BA4", margin: new Thickness(0, 6, 0, 10)));
        foreach (var option in state.Options)
        {
            var optionBody = UiKit.Text(option.Emoji.Length > 0 ? option.Emoji + " " + option.Text : option.Text, 13, "#F2F3F5");
            optionBody.SetResourceReference(TextBlock.FontSizeProperty, "MessageFontSize");
            var box = new CheckBox { IsChecked = _draft.Contains(option.Id),
                IsEnabled = !_busy && state.CanVote && !closed, Margin = new Thickness(0, 6, 0, 0),
                Padding = new Thickness(5), Content = optionBody };
            AutomationProperties.SetName(box, option.Text);
            // In a single-choice poll, checking one box empties the draft and unchecks the boxes
            // in the other option panels. Their Unchecked events then remove ids that are already
            // gone.
            void Sync()
            {
                if (!state.AllowMultiple)
                {
                    _draft.Clear();
                    foreach (var other in _body.Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<CheckBox>()).Where(c => !ReferenceEquals(c, box)))
                        other.IsChecked = false;
                }
                _draft.Add(option.Id);
            }
            box.Checked += (_, _) => Sync(); box.Unchecked += (_, _) => _draft.Remove(option.Id);
            var item = new StackPanel(); item.Children.Add(box); _body.Children.Add(item);
            if (showResults)
            {
                var bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = state.Percentage(option), Height = 4,
                    Margin = new Thickness(5, 4, 5, 0), IsHitTestVisible = false };
                bar.SetResourceReference(Control.ForegroundProperty, "AccentBrush"); item.Children.Add(bar);
                var voters = UiKit.Button(item, Localization.F("{0} 票 · {1:0}% · 查看投票人", option.Votes, state.Percentage(option)), () => _voters is null ? Task.CompletedTask : _voters(option.Id));
                voters.Margin = new Thickness(0, 1, 0, 5); voters.FontSize = 11;
                voters.Style = (Style)Application.Current.FindResource("QuietButton");
            }
        }
        var participants = UiKit.Text(Localization.F("{0} 人参与", state.TotalVoters), 12, "#949BA4");
        participants.Margin = new Thickness(0, 10, 0, 2); _body.Children.Add(participants);
        var toolbar = new WrapPanel(); _body.Children.Add(toolbar);
        if (state.CanVote && !closed)
        {
            UiKit.Button(toolbar, state.SelectedOptionIds.Count > 0 ? Localization.T("更新投票") : Localization.T("提交投票"), async () =>
            {
                if (_draft.Count == 0) { _error = Localization.T("请先选择一个答案。"); Render(); return; }
                // This runs before ExecuteAsync, so an exception here is not turned into the
                // card's error.
                var ids = state.ValidateSelection(_draft, Now);
                // Sends the new ids together with the selection the card last saw.
                await ExecuteAsync(() => _vote!(ids, [.. state.SelectedOptionIds]));
            }, true).IsEnabled = !_busy;
            if (state.SelectedOptionIds.Count > 0)
            {
                var retract = UiKit.Button(toolbar, Localization.T("撤回投票"), () =>
                {
                    // The empty selection is validated, then sent with the current one.
                    state.ValidateSelection([], Now);
                    return ExecuteAsync(() => _vote!([], [.. state.SelectedOptionIds]));
                });
                retract.Margin = new Thickness(6, 10, 0, 0); retract.IsEnabled = !_busy;
            }
        }
        if (!showResults)
        {
            var results = UiKit.Button(toolbar, Localization.T("查看结果"), () => { _results = true; Render(); return Task.CompletedTask; });
            results.Margin = new Thickness(6, 10, 0, 0); results.IsEnabled = !_busy;
        }
        if (state.CanEnd && !closed)
        {
            var end = UiKit.Button(toolbar, Localization.T("结束投票…"), () =>
            {
                // A second click while the panel exists does nothing. Cancel, or any other render,
                // removes the panel.
                if (_body.Children.OfType<StackPanel>().Any(p => Equals(p.Tag, "poll-end-confirm"))) return Task.CompletedTask;
                var confirm = new StackPanel { Tag = "poll-end-confirm" }; _body.Children.Add(confirm);
                UiKit.Label(confirm, Localization.T("结束后所有人都不能继续投票，确定结束吗？"));
                UiKit.Button(confirm, Localization.T("确认结束投票"), () => ExecuteAsync(_end!));
                UiKit.Button(confirm, Localization.T("取消"), () => { Render(); return Task.CompletedTask; });
                return Task.CompletedTask;
            });
            end.Margin = new Thickness(6, 10, 0, 0); end.IsEnabled = !_busy;
        }
        if (_busy) _body.Children.Add(UiKit.Text(Localization.T("正在同步投票…"), 11, "#949BA4"));
        RenderError();
        if (!closed && IsLoaded)
        {
            // The interval is the time left, clamped to between 1 ms and 8 days. With more time
            // left, the tick just re-renders and schedules again. For example, expiry 90 s away
            // gives 90000 ms.
            _expiry.Interval = TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(state.ExpiresAt - Now, TimeSpan.FromDays(8).TotalMilliseconds)));
            _expiry.Start();
        }
    }
    void RenderError()
    {
        if (_error is null) return;
        var text = UiKit.Text(_error, 12, "#F2A6A6"); text.Margin = new Thickness(0, 8, 0, 0); _body.Children.Add(text);
        // Screen readers announce the error when it appears.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        if (_read is not null && !_busy) UiKit.Button(_body, Localization.T("刷新投票"), () => ExecuteAsync(_read));
    }
}
