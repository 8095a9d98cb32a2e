/*
 * Runs the engage card, where the user writes an ask, ticks outside AIs and hands each one a
 * prompt for its own chain, then turns each AI's answer into blocks. Send builds the chain name
 * and one Handoff row per ticked AI. Each Handoff either asks Gemini directly or puts the prompt
 * on the clipboard and opens the AI's page so the user can paste the answer back. Both paths end
 * in BringIn, which parses the reply, adds blocks through AgentAdd and offers Undo for that batch.
 * The card's picks set is shared by the tiles, which paint and toggle it, and by Send; its going
 * list is shared by GoingRow removal, the prompts and the Gemini call. Also here are a picture
 * audit that tallies blocks by face kind, file presence and saved picture, and avp, which finds
 * target holders and bulk-loads data for a set of block ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Recall;

public partial class MainWindow
{
    private sealed partial class EngageCardState
    {
        /// <summary>An AI's answer landed — turn it into blocks on its own chain, say what
/// happened, offer Undo. <paramref name="auto"/> true when the app brought the answer in
/// itself (the Gemini path); the copy/paste path says "📋 brought in".</summary>
internal void BringIn(MainWindow.OutsideAi ai, string chain, string reply, System.Windows.Controls.TextBlock status, System.Windows.Controls.StackPanel acts, bool auto)
{
(System.Collections.Generic.List<(string Raw, string Source)> notes, var addLinks, var addIds) = MainWindow.ParseReply(reply, $"{ai.Name}: {MainWindow.Trunc(this.ask.Text.Trim(), 50)}");
// ParseReply splits the reply into notes, links and block ids, tagging notes with the AI's name
// and the ask cut to 50 characters. The status turns red and nothing is written only when all
// three lists are empty.
if (notes.Count + addLinks.Count + addIds.Count == 0)
{
status.Text = "Nothing in that answer to bring in.";
status.Foreground = this.redB;
return;
}
// The chain is looked up by exact title and created as a Topic chain only when the lookup returns
// null, so a second bring-in for the same AI lands on the same chain.
long chainId = this.owner._store.FindChainByTitle(chain) ?? this.owner._store.CreateChain(chain, ChainKind.Topic).Id;
System.Collections.Generic.List<string> skipped = new();
// AgentAdd fills skipped as it goes; the skipped count is only reported in the status, not
// retried.
var res = this.owner.AgentAdd(chainId, ai.Name, addIds, new string[0], addLinks, notes, skipped, unaimed: false);
// Blocks that already existed count as added, so 2 created plus 1 existing reports "Added 3
// blocks".
int addedN = res.Created.Count + res.Existing.Count;
status.Foreground = Ui.Brush("#1E7A45");
status.Text = $"✓ Added {addedN} block{(addedN == 1 ? "" : "s")} to “{chain}” — they're on ACTIVE{(skipped.Count > 0 ? $" ({skipped.Count} skipped)" : "")}";
// Undo is offered only when AgentAdd returned a batch id to undo by.
if (res.BatchId != null)
{
var undo = MainWindow.PillButton("↩ Undo", "Take back what this answer added", "#FFF1E8", "#F2C3A4", "#B4532F");
undo.Margin = new System.Windows.Thickness(6, 0, 0, 0);
// The batch id is copied into a local so the click handler below captures this batch's value.
string bid = res.BatchId;
undo.MouseLeftButtonUp += (_, e) =>
{
e.Handled = true;
this.owner.UndoAgentBatch(bid);
status.Text = "↩ Undone.";
status.Foreground = this.soft;
// The Undo button removes itself after use, so this row can undo its batch only once.
acts.Children.Remove(undo);
};
acts.Children.Add(undo);
}
 // The log line records whether the answer came in by itself (auto) or was pasted.
 Log.Write($"[engage] {ai.Name} reply ({(auto ? "asked here" : "brought in")}): {notes.Count} note(s), {addLinks.Count} link(s), {addIds.Count} id(s) → \"{chain}\"");
}
        /// <summary>The send: hand each ticked AI their own chain.</summary>
internal void Send()
{
// Once sent, the same button means Done, so a second press closes the card instead of sending
// again.
if (this.sent)
{
 this.owner.CloseEngageCard(instant: false); return;
}
this.errText.Visibility = System.Windows.Visibility.Collapsed;
string userAsk = this.ask.Text.Trim();
// An empty ask is rejected unless previewSent is set.
if (userAsk.Length == 0 && !this.previewSent)
{
ShowError("Write what they should build first — or tap one of the ideas under the box.");
 this.ask.Focus(); return;
}
// Chosen AIs keep the order of OutsideAis, not the order they were ticked in.
var chosen = MainWindow.OutsideAis.Where(a => this.picks.Contains(a.Key)).ToList();
if (chosen.Count == 0)
{
ShowError("Tick at least one AI to send to."); return;
}
// A typed chain name wins; otherwise ChainNameFrom derives one from the ask.
string chainTitle = this.nameBox.Text.Trim().Length > 0 ? this.nameBox.Text.Trim() : MainWindow.ChainNameFrom(userAsk);
 if (!MainWindow.RoutableChain(chainTitle))
{
ShowError("That name is ZalveMex's own — pick another chain name."); return;
}
// Ticked AI keys are saved comma-joined under "engage:picks" only on a real send, not when
// previewSent is set.
if (!this.previewSent) this.owner._store.SetSetting("engage:picks", string.Join(",", this.picks));
// sent is set before the rows are built, so any later press goes through the close path above.
this.sent = true;
if (!this.previewSent)
Log.Write($"[engage] send to {string.Join(", ", chosen.Select(a => a.Name))} · {this.going.Count} block(s) · \"{chainTitle}\" · {userAsk.Length} chars");
 this.ask.IsReadOnly = true; this.nameBox.IsReadOnly = true;
this.quick.Visibility = Visibility.Collapsed; this.tiles.Visibility = Visibility.Collapsed;
this.aiNote.Visibility = Visibility.Collapsed; this.aiHead.Text = "HANDED OVER — ONE CHAIN EACH";
// In each going row, the first DockPanel child is collapsed when it is a Border, so the
// handed-over list no longer shows it once sent.
foreach (var rb in this.goingList.Children.OfType<System.Windows.Controls.Border>())
{
if (rb.Child is System.Windows.Controls.DockPanel dp && dp.Children[0] is System.Windows.Controls.Border xb) xb.Visibility = Visibility.Collapsed;
}
bool first = true;
foreach (var ai in chosen)
{
// Each AI gets its own chain: a title "Trip" and an AI named "X" give "Trip · X".
string chain = chainTitle + " · " + ai.Name;
 // These AIs get the chosen blocks in their prompt. The others get an empty block list. Only the
 // first of them gets true as the last argument to HandoffRow; every later one gets false.
 bool gemini = !this.owner.BuildsHere(ai) || ai.Connector;
var prompt = MainWindow.EngagePrompt(ai, userAsk, chain, gemini ? this.going : System.Array.Empty<Block>());
this.handoffs.Children.Add(HandoffRow(ai, chain, prompt, gemini && first));
if (gemini) first = false;
}
// From here the card switches to its done state: handoff rows shown, button relabelled, cancel
// hidden.
this.handoffs.Visibility = Visibility.Visible;
this.sendText.Text = "Done";
 this.sendBtn.ToolTip = "Close this panel — what landed stays, with its ↩ Undo under the ALERT button";
this.cancel.Visibility = Visibility.Collapsed;
this.footNote.Text = "⚠  Handed over — once it's sent there, it isn't private.";
}
internal bool IsPicked(MainWindow.OutsideAi a)
{
return this.picks.Contains(a.Key);
}
internal void OnSendClick(object _, System.Windows.Input.MouseButtonEventArgs e)
{
e.Handled = true; Send();
}
internal void OnAskKeyDown(object _, System.Windows.Input.KeyEventArgs e)
{
// Only exactly Ctrl+Enter sends; Ctrl+Shift+Enter or plain Enter does not.
if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
{ e.Handled = true; Send(); }
}
    }

    private sealed partial class EngageQuickPrompt
    {
        internal void OnClick(object _, System.Windows.Input.MouseButtonEventArgs e)
{
// A quick prompt replaces the whole ask text and puts the caret at its end, ready to edit.
e.Handled = true; this.card.ask.Text = this.text; this.card.ask.CaretIndex = this.text.Length; this.card.ask.Focus();
}
    }

    /// <summary>
    /// One row of the going list, holding the block, its visual row and the card it belongs to.
    /// </summary>
    private sealed class GoingRow
    {
        public Block blk;
public System.Windows.Controls.Border rb;
public MainWindow.EngageCardState card;

        internal void RemoveClicked(object _, System.Windows.Input.MouseButtonEventArgs e)
{
// The block leaves both the going list and the panel, then RefreshSendState re-checks the send
// button against the smaller list.
e.Handled = true; this.card.going.Remove(this.blk); this.card.goingList.Children.Remove(this.rb); this.card.RefreshSendState();
}
    }

    private sealed partial class EngageAiTile
    {

        internal void Paint()
{
// The tile keeps no selected flag of its own; every paint reads it from the card's picks set.
bool on = this.card.picks.Contains(this.ai.Key);
this.tile.BorderBrush = on ? new System.Windows.Media.SolidColorBrush(this.c1) : Ui.Brush(this.hover ? "#C3CAD8" : "#E1E5EE");
// A selected tile is tinted with its colour at alpha 22 out of 255; unselected tiles use the hover
// greys or white.
this.tile.Background = on ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(22, this.c1.R, this.c1.G, this.c1.B)) : (this.hover ? Ui.Brush("#F7F8FC") : System.Windows.Media.Brushes.White);
this.check.Background = on ? new System.Windows.Media.SolidColorBrush(this.c1) : System.Windows.Media.Brushes.White;
this.check.BorderBrush = on ? new System.Windows.Media.SolidColorBrush(this.c1) : Ui.Brush("#C9D0DE");
// The check mark stays in the tree and is hidden by opacity rather than collapsed.
this.check.Child.Opacity = on ? 1 : 0;
}
internal void OnEnter(object b, System.Windows.Input.MouseEventArgs c)
{
this.hover = true; this.Paint();
}
internal void OnLeave(object b, System.Windows.Input.MouseEventArgs c)
{
this.hover = false; this.Paint();
}
internal void OnClick(object _, System.Windows.Input.MouseButtonEventArgs e)
{
e.Handled = true;
// Remove returns false when the key was not picked, in which case it is added, so one line toggles
// the pick.
if (!this.card.picks.Remove(this.ai.Key)) this.card.picks.Add(this.ai.Key);
this.Paint(); this.card.RefreshSendState();
}
    }

    /// <summary>
    /// One handoff row per chosen AI, holding the prompt, the target chain and the row's status
    /// text and action panel.
    /// </summary>
    private sealed class Handoff
    {
        public string prompt;
public MainWindow.OutsideAi ai;
public string chain;
public System.Windows.Controls.TextBlock status;
public System.Windows.Controls.StackPanel acts;
public System.Windows.Controls.Border open;
public MainWindow.EngageCardState card;

        internal async System.Threading.Tasks.Task AskGeminiAsync()
{
try
{
string key = GeminiClient.KeyFrom(this.card.owner._store);
// With blocks going, the ask ends with their ids in order, e.g. "Block 1 = id 42, Block 2 = id
// 57", so the reply can point at them.
string ask = this.card.going.Count == 0 ? this.prompt
: this.prompt + "\nTHE BLOCKS' ZalveMex ids, in order: " + string.Join(", ", this.card.going.Select((b, i) => $"Block {i + 1} = id {b.Id}"));
var sendBlocks = this.card.going.ToList(); // snapshot on the UI thread — image bytes loaded off it below
// GeminiParts runs on the thread pool on the snapshot taken above; the await returns to the UI
// thread for the status updates.
var parts = await System.Threading.Tasks.Task.Run(() => MainWindow.GeminiParts(sendBlocks, ask));
// The instruction asks for the same shapes ParseReply reads: "## title" items, [[id:…]] lines for
// existing blocks and bare https links.
string answer = await GeminiClient.AskAsync(key, this.card.owner._store,
"You build chains for ZalveMex, someone's personal memory app. Format your WHOLE reply so ZalveMex can turn it into blocks of a chain:\n- Start each item with a line \"## <short title>\", then the item's text under it.\n- To include one of my blocks below, write [[id:<its ZalveMex id>]] on its own line.\n- To include a web page, put its full https:// link on its own line.\nNo other headings.",
parts);
this.card.BringIn(this.ai, this.chain, answer, this.status, this.acts, auto: true);
}
catch (GeminiClient.GeminiException e)
{
this.status.Text = "✦ " + e.Message; this.status.Foreground = this.card.redB;
Log.Write("[engage] gemini: " + e.Message);
}
catch (Exception e)
{
this.status.Text = "✦ Gemini didn't answer — try again in a moment."; this.status.Foreground = this.card.redB;
Log.Write("[engage] gemini: " + e.Message);
}
}
internal void Open()
{
// If the clipboard is held by another program, nothing is recorded in the ledger and no page is
// opened.
if (!MainWindow.TrySetClipboard(this.prompt))
{
this.status.Text = "Couldn't use the clipboard — another program is holding it. Try again.";
this.status.Foreground = this.card.redB; return;
}
// The ledger notes the handover with the block count, e.g. "and 3 blocks", or no block part when
// none are going.
OutsideLedger.Out(this.ai.Name, $"got your instructions{(this.card.going.Count > 0 ? $" and {this.card.going.Count} block{(this.card.going.Count == 1 ? "" : "s")}" : "")} on the clipboard — they leave when you press send there");
try
{
// UseShellExecute makes the shell open the URL in the default browser.
Process.Start(new ProcessStartInfo(this.ai.Url) { UseShellExecute = true });
}
catch (Exception e)
{
Log.Write("[engage] open " + this.ai.Url + ": " + e.Message);
 // For Connector AIs a second fixed address is tried when the first fails; a failure there is
 // swallowed.
 if (this.ai.Connector)
 try
 {
 Process.Start(new ProcessStartInfo("https://claude.ai/new") { UseShellExecute = true });
 }
 catch
 {
 }
}
this.status.Foreground = this.card.soft;
// Connector AIs write into the app themselves, so their status asks only for a paste, while others
// also need the reply brought back with 📋.
this.status.Text = this.ai.Connector
? "Opened — press Ctrl+V and send. Claude builds the chain in ZalveMex itself."
: "Opened — press Ctrl+V and send. Then copy its whole answer and click 📋 Bring reply in.";
((TextBlock)this.open.Child).Text = "Open again";
// The prompt length is logged with thousands separators, e.g. 12,345 chars.
Log.Write($"[engage] {this.ai.Name}: {this.prompt.Length:N0} chars → clipboard; opened {this.ai.Url}");
}
internal void OpenClicked(object _, System.Windows.Input.MouseButtonEventArgs e)
{
e.Handled = true; Open();
}
internal void BringReplyClicked(object _, System.Windows.Input.MouseButtonEventArgs e)
{
e.Handled = true;
string got = "";
 // A clipboard read failure is only logged; got stays empty and the length check below reports it.
 try
 {
 if (System.Windows.Clipboard.ContainsText()) got = System.Windows.Clipboard.GetText();
 }
 catch (System.Exception ex)
 {
 Log.Write("[engage] read clipboard: " + ex.Message);
 }
// Clipboard text shorter than 2 non-space characters is treated as no answer.
if (got.Trim().Length < 2)
{
this.status.Text = "Copy " + this.ai.Name + "'s whole answer first, then click 📋 again.";
this.status.Foreground = this.card.redB; return;
}
 // Text exactly equal to the prompt means the user has not yet copied the AI's answer.
 if (got == this.prompt)
 {
 this.status.Text = "That's still ZalveMex's message on the clipboard — copy " + this.ai.Name + "'s answer, then click 📋.";
 this.status.Foreground = this.card.redB; return;
 }
 this.card.BringIn(this.ai, this.chain, got, this.status, this.acts, auto: false);
}
    }

    /// <summary>
    /// Runs the same undo steps as the Undo button in BringIn, held as fields on an object instead
    /// of a closure.
    /// </summary>
    private sealed class UndoHandler
    {
        public string bid;
public System.Windows.Controls.TextBlock status;
public System.Windows.Controls.StackPanel acts;
public System.Windows.Controls.Border undo;
public MainWindow.EngageCardState card;

        internal void UndoClicked(object _, System.Windows.Input.MouseButtonEventArgs e)
{
e.Handled = true;
this.card.owner.UndoAgentBatch(this.bid);
this.status.Text = "↩ Undone.";
this.status.Foreground = this.card.soft;
this.acts.Children.Remove(this.undo);
}
    }

    /// <summary>A read-only look under the bonnet — what's actually on disk for the picture blocks.</summary>
    private sealed class PictureAudit
    {
        /// <summary>
        /// One tuple per block: id, block kind, source, content path and saved-picture (digest)
        /// path.
        /// </summary>
        public System.Collections.Generic.List < (long id, string kind, string src, string content, string digest) > rows;

        internal string Report()
{
var byKind = new System.Collections.Generic.SortedDictionary<string, int>();
var sample = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<long>>();
var noPic = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>();
int total = 0, shouldHave = 0;
foreach (var (id, kind, src, content, digest) in this.rows)
{
total++;
// The face kind comes from the content alone.
string face = MainWindow.FaceKind(content);
// A file counts as on disk only for the listed face kinds and only if SafeExists finds it; other
// faces show "—" below.
bool onDisk = System.Array.IndexOf(new[] { "photo", "video", "audio", "pdf", "office", "other file", "folder/none" }, face) >= 0 && MainWindow.SafeExists(content);
// Saved picture: an empty digest is "no picture saved", a missing file is "LOST", a file name
// starting "thumb_" is a content picture, and anything else is a screen capture.
string thumb = string.IsNullOrWhiteSpace(digest) ? "no picture saved"
: !MainWindow.SafeExists(digest) ? "saved picture LOST"
: System.IO.Path.GetFileName(digest).StartsWith("thumb_", StringComparison.Ordinal) ? "content picture" : "screen capture";
// shouldHave counts only blocks whose saved picture still exists.
if (thumb is "content picture" or "screen capture") shouldHave++;
// The key joins three padded columns, e.g. "photo        | file NOT on disk | saved picture LOST",
// and every block is counted under exactly one key.
string key = $"{face,-12} | file {(onDisk ? "on disk " : face is "photo" or "video" or "audio" or "pdf" or "office" or "other file" or "folder/none" ? "NOT on disk" : "—       ")} | {thumb}";
byKind[key] = byKind.GetValueOrDefault(key) + 1;
if (!sample.TryGetValue(key, out var ids)) sample[key] = ids = new();
// At most 6 sample ids are kept per key.
if (ids.Count < 6) ids.Add(id);
if (thumb is "no picture saved" or "saved picture LOST")
{
if (!noPic.TryGetValue(key, out var ks)) noPic[key] = ks = new();
// Block kinds are tallied only for rows with no usable picture, and the report shows them after
// the sample ids.
ks[kind] = ks.GetValueOrDefault(kind) + 1;
}
}
var sb = new System.Text.StringBuilder();
// The header uses local time and splits the total into blocks with and without a saved picture.
sb.AppendLine($"PICTURE AUDIT {DateTime.Now:yyyy-MM-dd HH:mm} · {total} blocks · {shouldHave} have a picture saved · {total - shouldHave} don't");
sb.AppendLine("kind         | file on disk?     | face                       count   sample ids   (block types)");
// Rows are printed by descending count, not in the dictionary's sorted key order.
foreach (var (key, count) in byKind.OrderByDescending(kv => kv.Value))
{
// At most the 5 most common block kinds are listed per row.
string types = noPic.TryGetValue(key, out var ks) ? "  (" + string.Join(", ", ks.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Key} {x.Value}")) + ")" : "";
sb.AppendLine($"{key,-58} {count,6}   {string.Join(",", sample[key])}{types}");
}
return sb.ToString();
}
    }

    private sealed partial class avp
    {
        public List < (long id, string title, string target) > moves;
public Dictionary<string, List<long>> holders;
public List<long> ids;
public List < (long id, string title, string target, List<long> others) > pairs;
public Dictionary<long, Block> blocks;
public Dictionary<long, System.Collections.Generic.List<string>> chains;
public Dictionary<long, string> digests;
public Dictionary<long, string> metas;
public Dictionary<long, System.Collections.Generic.List<Reminder>> rems;
public int carry;
public string path;
public Func<long, Block> blockOf;
public Func<Block, IEnumerable<string>> chainsOf;
public Func<Block, bool> filterOne;
public Func<Block, bool> filterTwo;

        internal Dictionary<string, List<long>> FindHolders(Store s)
{
// Asks the store which block ids hold each move's target; the result is keyed by target.
return s.BlockIdsForTargets(moves.Select(m => m.target));
}
internal bool HasHolder((long id, string title, string target) m)
{
return holders.ContainsKey(m.target);
}
internal (long id, string title, string target, List<long> others) WithOthers((long id, string title, string target) m)
{
// Precondition: holders must contain m.target (HasHolder true), or the indexer throws; the move's
// own id is dropped from the list of other holders.
return (m.id, m.title, m.target, holders[m.target].Where(i => i != m.id).ToList());
}
internal (Dictionary<long, Block> blocks, Dictionary<long, System.Collections.Generic.List<string>> chains, Dictionary<long , string> digests, Dictionary<long, string> metas, Dictionary<long, System.Collections.Generic.List<Reminder>>rems) LoadAll(Store s)
{
// Blocks are keyed by Id through ToDictionary.
var blocks = s.GetBlocksByIds(ids).ToDictionary(b => b.Id);
var chains = s.ChainTitlesForBlocks(ids);
var digests = s.GetDigests(ids);
var metas = new Dictionary<long, string>();
foreach (long bid in ids)
{
// Meta is fetched one store call per id, and ids whose meta is blank get no entry.
string mt = s.GetMeta(bid);
if (!string.IsNullOrWhiteSpace(mt)) metas[bid] = mt;
}
var idSet = ids.ToHashSet();
// Only pending reminders for the given ids are kept, grouped per block; ids with none are absent
// from rems.
var rems = s.GetPendingReminders().Where(r => idSet.Contains(r.BlockId))
.GroupBy(r => r.BlockId).ToDictionary(g => g.Key, g => g.ToList());
return (blocks, chains, digests, metas, rems);
}
    }
}
