/*
 * Connects a script VM running on its own thread to the game. Printed text goes into the Text
 * buffer and, capped, into Seen, both guarded by locking Text. Each prompt calls Block, which sets
 * Pending and parks the VM thread on a semaphore. The game thread then writes the matching answer
 * field and calls Release, or calls Abort to unwind the VM with an OperationCanceledException. Far
 * calls for fights and manual paragraphs are handled here, and any other kind is declined.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DragonWars.Vm;

namespace DragonWars
{
    //  bridges the script VM thread to the game: text goes into a shared buffer,
    //  prompts park the VM until the game answers
    internal sealed class ScriptHost : DwNullHost
    {
        /// <summary>
        /// When true, fights never give the random chance to slip past.
        /// </summary>
        public static bool NoSlip;
        /// <summary>
        /// Pending holds one of these values; None means no prompt is waiting.
        /// </summary>
        public const int None = 0, Key = 1, YesNoReq = 2, MenuReq = 3, Line = 4, Fight = 5;
        /// The requests by name; a reel's fight request is skipped like a fight.
        public enum P { None = 0, YesNo = YesNoReq, KeyMenu = MenuReq, Reel = Fight }
        /// <summary>
        /// volatile because the VM thread writes these and the game thread polls them.
        /// </summary>
        public volatile int Pending;
        /// <summary>
        /// Set when printed text ends with "Read paragraph ", so the next Print's leading number is
        /// replaced by that paragraph's text.
        /// </summary>
        bool paraPrefix;
        public DwMenuSpec MenuSpec;
        public int MaxLine;
        public volatile bool Finished, Cancel, Unseen, Plain, Spoke;
        public Exception Error;
        public bool FightWon;
        readonly Game game;
        public readonly StringBuilder Text = new StringBuilder();
        public readonly StringBuilder Seen = new StringBuilder();
        public volatile int PictureId = -1;
        public string Title = "";
        public string LastText = "";
        public int KeyAnswer = 141;
        public bool YesAnswer = true;
        public string LineAnswer = "";
        /// <summary>
        /// It starts at zero, so every Block waits until Release or Abort.
        /// </summary>
        readonly SemaphoreSlim sem = new SemaphoreSlim(0);
        readonly Random rng = new Random();

        public ScriptHost(Game g) { game = g; }

        public void Reset()
        {
            lock (Text) { Text.Length = 0; Seen.Length = 0; }
            PictureId = -1; Title = ""; LastText = "";
            Pending = None;
            Finished = false; Cancel = false; Unseen = false; Spoke = false; Plain = false;
            Error = null;
            while (sem.CurrentCount > 0) sem.Wait(0);
        }

        void Block(int req)
        {
            Spoke = true;
            // Fight requests leave Unseen as it was, so text printed just before a fight still
            // counts as unread.
            if (req != Fight) Unseen = false;
            Pending = req;
            sem.Wait();
            // Abort sets Cancel before releasing, so the VM thread throws out of whichever host
            // call it was blocked in.
            if (Cancel) throw new OperationCanceledException();
        }

        /// <summary>
        /// The game thread must set the answer field (KeyAnswer, YesAnswer, LineAnswer or FightWon)
        /// before calling this.
        /// </summary>
        public void Release() { Pending = None; sem.Release(); }
        public void Abort() { Cancel = true; Pending = None; sem.Release(); }

        public string Snapshot() { lock (Text) return Text.ToString(); }
        public string SeenSoFar() { lock (Text) return Seen.ToString(); }

        public override void ClearText() { lock (Text) Text.Length = 0; }

        public override void Print(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (paraPrefix)
            {
                paraPrefix = false;
                // For text "42 ..." the match captures 42; without a leading number, para stays
                // null and the text is printed normally.
                var m = Regex.Match(text, @"^\s*(\d+)");
                string para = m.Success ? game.ParagraphText(int.Parse(m.Groups[1].Value)) : null;
                if (para != null)
                {
                    lock (Text)
                    {
                        // Cutting at the last "Read paragraph " removes that prompt and anything
                        // after it, so the paragraph takes its place in Text; Seen keeps the
                        // prompt.
                        int cut = Text.ToString().LastIndexOf("Read paragraph ", StringComparison.Ordinal);
                        if (cut >= 0) Text.Length = cut;
                        Text.Append(para).Append('\n');
                        // The cap is checked before appending, so Seen can run somewhat past 4000
                        // characters.
                        if (Seen.Length < 4000) Seen.Append(para).Append('\n');
                    }
                    game.NoteParagraph(int.Parse(m.Groups[1].Value));
                    LastText = para;
                    Unseen = true;
                    Spoke = true;
                    Block(Key);
                    return;
                }
            }
            // The prefix itself is still appended below; only the following number is swapped.
            if (text.EndsWith("Read paragraph ", StringComparison.Ordinal)) paraPrefix = true;
            lock (Text)
            {
                Text.Append(text);
                if (Seen.Length < 4000) Seen.Append(text);
            }
            // Only text containing a letter counts as speech; pure punctuation or newlines leave
            // LastText, Unseen and Spoke untouched.
            foreach (char ch in text)
            {
                if (char.IsLetter(ch))
                {
                    LastText = text;
                    Unseen = true;
                    Spoke = true;
                    return;
                }
            }
        }

        public override void PrintTitle(string text)
        {
            Title = text ?? "";
            if (!string.IsNullOrEmpty(text)) { Unseen = true; Spoke = true; }
        }

        public override int WaitKey() { Block(Key); return KeyAnswer; }
        public override bool YesNo() { Block(YesNoReq); return YesAnswer; }
        public override int Menu(DwMenuSpec spec) { MenuSpec = spec; Block(MenuReq); return KeyAnswer; }
        public override string ReadLine(int maxLen) { MaxLine = maxLen; Block(Line); return LineAnswer; }
        public override void ShowPicture(int id) { PictureId = id; }
        /// <summary>
        /// The upper bound is exclusive, giving 0 to 65535.
        /// </summary>
        public override int Random16() { return rng.Next(0, 65536); }

        public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2)
        {
            game.NoteCellChange(mapNo, x, y, b0, b1, b2);
        }

        public override bool OnFarCall(DwVm vm, DwFarCall call)
        {
            switch (call.Kind)
            {
                case DwLib.Fight:
                    // The low byte of A is the fight group.
                    if (!NoSlip && !game.NeverSlip(vm.A & 255))
                    {
                        // Slipping past has a 60% chance on town maps and 25% elsewhere.
                        if (rng.NextDouble() < (game.TownMap ? 0.6 : 0.25))
                        {
                            Print("\nYou slip past unnoticed.\n");
                            // Carry clear reports the fight as not lost, but no win is noted for
                            // the group.
                            vm.Carry = false;
                            return true;
                        }
                    }
                    if ((vm.A & 255) == 7 && game.OnNamtarPlain && vm.GetFlag(7, 185))
                    {
                        vm.Carry = false;
                        return true;
                    }
                    // The group is stored before blocking so the game thread can read it once it
                    // sees Pending equal to Fight.
                    game.scriptFightGroup = vm.A & 255;
                    FightWon = false;
                    Block(Fight);
                    // Carry is left set when the fight was not won.
                    vm.Carry = !FightWon;
                    if (FightWon) game.NoteScriptFightWon(game.scriptFightGroup);
                    return true;
                case DwLib.ReadParagraph:
                    byte[] mem = vm.Mem(call.CallerResource);
                    // The number is read little-endian from the caller's memory: bytes 0x2A, 0x01
                    // give 298. Null memory or too few bytes give 0.
                    int n = mem != null && call.ParamStart + 1 < mem.Length ? mem[call.ParamStart] | mem[call.ParamStart + 1] << 8 : 0;
                    string para = game.ParagraphText(n);
                    // When there is no paragraph text, a placeholder is printed and no key is
                    // awaited.
                    Print("\n" + (para ?? "[Read paragraph " + n + " of the manual.]") + "\n");
                    if (para != null && para.Contains("great cry of joy")) game.PlayCheer();
                    if (para != null)
                    {
                        game.NoteParagraph(n);
                        WaitKey();
                    }
                    return true;
                default:
                    // Returning false leaves every other call kind unhandled here.
                    return false;
            }
        }
    }
}
