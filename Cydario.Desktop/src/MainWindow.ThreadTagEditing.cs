/*
 * Reloads and updates a thread's state, and saves the tags chosen for a thread. ReloadAsync
 * applies a fetched state only if the server and the drawer generation are unchanged, so a stale
 * reply cannot overwrite a newer drawer. UpdateAsync adds the message id and the last loaded
 * revision to the changes, then always reloads. ThreadTagSelection turns the checked boxes into a
 * tags array and passes it to UpdateAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Controls;
using Cydario.Core;

namespace Cydario.Desktop;

public partial class MainWindow
{
    private sealed partial class ThreadStateDrawer
    {
        internal bool IsChannel(JsonNode channel) => Json.Int(channel["id"], 0) == channelId;

        internal async Task ReloadAsync()
        {
            var result = await connection.QueryAsync("threads.getState", new { messageId });
            // A null result is ignored as well, and the current state and controls stay as they
            // are.
            if (owner._server == connection && generation == owner._drawerGeneration && result != null)
            {
                state = result;
                RenderControls();
            }
        }

        internal async Task UpdateAsync(JsonObject changes)
        {
            changes["messageId"] = messageId;
            // The revision comes from the last loaded state, so an edit made against an older
            // state carries that older revision.
            changes["expectedRevision"] = Json.Int(state["revision"], 0);
            try
            {
                await connection.MutateAsync("threads.updateState", changes);
            }
            finally
            {
                // Runs even if the update throws, so the drawer redraws from the server's state;
                // the exception still reaches the caller.
                await ReloadAsync();
            }
        }
    }

    private sealed class ThreadTagSelection
    {
        public List<(string Tag, CheckBox Box)> boxes = null!;
        public ThreadStateDrawer thread = null!;

        internal Task SaveAsync()
        {
            var changes = new JsonObject
            {
                ["tags"] = new JsonArray(boxes
                    .Where(box => box.Box.IsChecked.GetValueOrDefault())
                    .Select(box => JsonValue.Create(box.Tag))
                    .ToArray())
            };
            return thread.UpdateAsync(changes);
        }
    }
}
