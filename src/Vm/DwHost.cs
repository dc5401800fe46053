using System;
using System.Collections.Generic;

namespace DragonWars.Vm
{
    // What a VM hands to the outside world: text, prompts, pictures, cell edits and library
    // calls. The defaults serve a host that overrides nothing: output goes nowhere and every
    // prompt takes its first or confirming answer. Callbacks run on the VM's thread.
    public class DwNullHost
    {
        readonly Random rng = new Random();

        /// <summary>Decoded text from the script, possibly in pieces.</summary>
        public virtual void Print(string text) { }
        /// <summary>Sets the text window's title.</summary>
        public virtual void PrintTitle(string text) { }
        /// <summary>Clears the text window.</summary>
        public virtual void ClearText() { }
        /// <summary>Waits for a key; returns its code with the high bit set (141 = Return).</summary>
        public virtual int WaitKey() { return 0x80 | '\r'; }
        /// <summary>Asks a yes/no question; the default answers yes.</summary>
        public virtual bool YesNo() { return true; }

        /// <summary>
        /// Asks a menu; returns the key code with the high bit set. The default takes the first
        /// entry (its Lo key, or 0xB1 for the first member on a party pick), and Esc (0x9B) when
        /// the menu has no entries.
        /// </summary>
        public virtual int Menu(DwMenuSpec spec)
        {
            if (spec == null || spec.Entries.Count == 0) return 0x9B;
            DwMenuEntry e = spec.Entries[0];
            return e.Kind == DwMenuKind.Party ? 0x80 | '1' : 0x80 | e.Lo;
        }

        /// <summary>Reads a line of at most maxLen characters; the default is empty.</summary>
        public virtual string ReadLine(int maxLen) { return ""; }
        /// <summary>Shows picture id.</summary>
        public virtual void ShowPicture(int id) { }
        /// <summary>A random number 0..65535.</summary>
        public virtual int Random16() { lock (rng) return rng.Next(0, 65536); }
        /// <summary>
        /// The script changed a cell of map mapNo (relative to 70); y counts from the bottom row.
        /// </summary>
        public virtual void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2) { }
        /// <summary>
        /// Offered every library call before the VM runs it. True = the host handled it and the VM
        /// goes on with vm.Carry and vm.A as the result; false = the VM runs the routine itself.
        /// </summary>
        public virtual bool OnFarCall(DwVm vm, DwFarCall call) { return false; }
    }

    /// <summary>How a menu entry picks its keys. Key is the zero value.</summary>
    public enum DwMenuKind { Key, Range, Party, Op }

    /// <summary>One line of a menu: a key, a range of keys, a letter option or a party pick.</summary>
    public sealed class DwMenuEntry
    {
        public DwMenuKind Kind;
        /// <summary>The key (Key, Op) or the first and last keys (Range), as characters.</summary>
        public int Lo, Hi;
    }

    /// <summary>A menu the script asks, with the keys it accepts.</summary>
    public sealed class DwMenuSpec
    {
        /// <summary>The menu's option bits (the game's own key menus use 0x8000).</summary>
        public int Flags;
        public List<DwMenuEntry> Entries = new List<DwMenuEntry>();

        /// <summary>
        /// Whether the menu accepts key, given with or without the high bit; letters match in
        /// either case. A party pick accepts the member digits '1'..'7'.
        /// </summary>
        public bool Matches(int key)
        {
            int k = Up(key & 0x7F);
            foreach (DwMenuEntry e in Entries)
            {
                switch (e.Kind)
                {
                    case DwMenuKind.Key:
                    case DwMenuKind.Op:
                        if (k == Up(e.Lo)) return true;
                        break;
                    case DwMenuKind.Range:
                        if (k >= Up(e.Lo) && k <= Up(e.Hi)) return true;
                        break;
                    case DwMenuKind.Party:
                        if (k >= '1' && k <= '7') return true;
                        break;
                }
            }
            return false;
        }

        static int Up(int c) { return char.ToUpperInvariant((char)c); }
    }

    /// <summary>The library routines a script can call.</summary>
    public enum DwLib { Fight, ReadParagraph, Door, Ship, Stairs, Shop, Healer, Tavern, LootList, LootOther }

    /// <summary>A library call as offered to DwNullHost.OnFarCall.</summary>
    public sealed class DwFarCall
    {
        public DwLib Kind;
        /// <summary>The resource whose code makes the call; its memory holds the parameters.</summary>
        public int CallerResource;
        /// <summary>Offset of the inline parameter bytes in vm.Mem(CallerResource).</summary>
        public int ParamStart;
        /// <summary>Where the routine itself lives.</summary>
        public int Resource, Offset;
    }
}
