/*
 * Maps physical keys onto a fixed Bengali/English layout and drives a text box that types from
 * that layout. BengaliKeys holds the layout as five rows of KeyCap, plus a table that turns vowel
 * signs into independent vowels. Find, Chord, Finger and Describe read that layout to say which
 * key and finger make a character. GameInput catches each key-down, looks the key up with Find and
 * writes the matching legend itself. It tracks a pending hasanta so that G followed by a
 * vowel-sign key becomes an independent vowel. Verify and VerifyFixedInput check the layout and
 * the box, and VerifyComposition steps the box through its composing state with the fixed layout
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows.Forms;

public static class BengaliKeys
{
    /// <summary>
    /// Built once during static initialisation; rows run top to bottom and keys left to right, and
    /// both Find and Chord depend on this order.
    /// </summary>
    public static readonly List<KeyCap[]> Rows = Create();
    /// <summary>
    /// Maps each Bengali vowel sign to its independent vowel; GameInput and Chord both use it for
    /// the hasanta-prefix composition.
    /// </summary>
    public static readonly Dictionary<string, string> Independent = new Dictionary<string, string> {
        {"া","আ"},{"ি","ই"},{"ী","ঈ"},{"ু","উ"},{"ূ","ঊ"},{"ৃ","ঋ"},{"ে","এ"},{"ৈ","ঐ"},{"ো","ও"},{"ৌ","ঔ"}};

    /// <summary>
    /// Argument order is key, English, shifted English, Bengali, shifted Bengali, then width in key
    /// units (default 1).
    /// </summary>
    private static KeyCap K(Keys k, string en, string se, string bn, string sb, float u = 1)
    { return new KeyCap(k, en, se, bn, sb, u); }

    private static List<KeyCap[]> Create()
    {
        return new List<KeyCap[]> {
            new[] { K(Keys.Oemtilde,"`","~","`","~"), K(Keys.D1,"1","!","১","!"), K(Keys.D2,"2","@","২","@"), K(Keys.D3,"3","#","৩","#"), K(Keys.D4,"4","$","৪","$"), K(Keys.D5,"5","%","৫","%"), K(Keys.D6,"6","^","৬","^"), K(Keys.D7,"7","&","৭","ঁ"), K(Keys.D8,"8","*","৮","*"), K(Keys.D9,"9","(","৯","("), K(Keys.D0,"0",")","০",")"), K(Keys.OemMinus,"-","_","-","_"), K(Keys.Oemplus,"=","+","=","+"), K(Keys.Back,"Backspace","","মুছুন","",2f) },
            new[] { K(Keys.Tab,"Tab","","ট্যাব","",1.5f), K(Keys.Q,"q","Q","ং","ঙ"), K(Keys.W,"w","W","য","য়"), K(Keys.E,"e","E","ড","ঢ"), K(Keys.R,"r","R","প","ফ"), K(Keys.T,"t","T","ট","ঠ"), K(Keys.Y,"y","Y","চ","ছ"), K(Keys.U,"u","U","জ","ঝ"), K(Keys.I,"i","I","হ","ঞ"), K(Keys.O,"o","O","গ","ঘ"), K(Keys.P,"p","P","ড়","ঢ়"), K(Keys.OemOpenBrackets,"[","{","[","{"), K(Keys.OemCloseBrackets,"]","}","]","}"), K(Keys.OemPipe,"\\","|","ৎ","ঃ",1.5f) },
            new[] { K(Keys.Capital,"Caps Lock","","ক্যাপস","",1.75f), K(Keys.A,"a","A","ৃ","র্"), K(Keys.S,"s","S","ু","ূ"), K(Keys.D,"d","D","ি","ী"), K(Keys.F,"f","F","া","অ"), K(Keys.G,"g","G","্","।"), K(Keys.H,"h","H","ব","ভ"), K(Keys.J,"j","J","ক","খ"), K(Keys.K,"k","K","ত","থ"), K(Keys.L,"l","L","দ","ধ"), K(Keys.OemSemicolon,";",":",";",":"), K(Keys.OemQuotes,"'","\"","'","\""), K(Keys.Return,"Enter","","এন্টার","",2.25f) },
            new[] { K(Keys.ShiftKey,"Shift","","শিফট","",2.25f), K(Keys.Z,"z","Z","্র","্য"), K(Keys.X,"x","X","ো","ৌ"), K(Keys.C,"c","C","ে","ৈ"), K(Keys.V,"v","V","র","ল"), K(Keys.B,"b","B","ন","ণ"), K(Keys.N,"n","N","স","ষ"), K(Keys.M,"m","M","ম","শ"), K(Keys.Oemcomma,",","<",",","<"), K(Keys.OemPeriod,".",">",".",">"), K(Keys.OemQuestion,"/","?","/","?"), K(Keys.RShiftKey,"Shift","","শিফট","",2.75f) },
            new[] { K(Keys.ControlKey,"Ctrl","","Ctrl","",1.5f), K(Keys.LWin,"Win","","Win","",1.25f), K(Keys.Menu,"Alt","","Alt","",1.25f), K(Keys.Space," "," "," "," ",5.5f), K(Keys.RMenu,"Alt","","Alt","",1.25f), K(Keys.RControlKey,"Ctrl","","Ctrl","",1.25f), K(Keys.Left,"←","","←",""), K(Keys.Down,"↓","","↓",""), K(Keys.Right,"→","","→","") } };
    }

    /// <summary>
    /// Linear search over every row; returns null for keys not in the layout, and Left and Right
    /// Shift are distinct entries.
    /// </summary>
    public static KeyCap Find(Keys key) { return Rows.SelectMany(r => r).FirstOrDefault(k => k.Code == key); }

    public static string Describe(char ch, bool bn, bool prefix)
    {
        var c = Chord(ch, bn, prefix);
        // A zero char gives the completion word, a character no key produces gives the symbol
        // label, and anything else gives the key label plus the finger, e.g. 'খ' in Bengali gives
        // "Shift + J  ·  " and Finger(Keys.J).
        return c == null ? (ch == 0 ? "সম্পূর্ণ" : "চিহ্ন: " + ch) : c.Item2 + "  ·  " + Finger(c.Item1);
    }

    public static Tuple<Keys,string> Chord(char ch, bool bn, bool prefix)
    {
        // Space is handled first because its legends are all a blank string, which would otherwise
        // match inside the loop.
        if (ch == ' ') return Tuple.Create(Keys.Space, "Space");
        string s = ch.ToString();
        // Within each key the unshifted legend is checked before the shifted one, and earlier keys
        // win, so a character on two keys resolves to the first. Labels always use the uppercased
        // English legend, e.g. '১' gives "1".
        foreach (var k in Rows.SelectMany(r => r).Where(k => k.Printable))
        {
            if ((bn ? k.Bn : k.En) == s) return Tuple.Create(k.Code, k.En.ToUpperInvariant());
            if ((bn ? k.ShiftBn : k.ShiftEn) == s) return Tuple.Create(k.Code, "Shift + " + k.En.ToUpperInvariant());
        }
        if (bn)
        {
            // Independent vowels sit on no key, so they are traced back to their vowel sign. For
            // 'ই', the sign 'ি' is on D; with prefix the result is (D, "D"), and without it the
            // result is (G, "G → D"), so Describe names the finger for G.
            foreach (var kv in Independent) if (kv.Value == s)
            {
                var c = Chord(kv.Key[0], true, false);
                if (c != null) return Tuple.Create(prefix ? c.Item1 : Keys.G, (prefix ? "" : "G → ") + c.Item2);
            }
        }
        if (bn && ch == '\u09A1') return Tuple.Create(Keys.E, "E");
        return null;
    }

    public static string Finger(Keys key)
    {
        // A key with a one-character English legend, such as D1 ("1") or Oemtilde ("`"), is
        // placed by that legend, and Tab by its code; a key in no column, such as Enter, falls
        // through to the right little finger.
        string n = key.ToString().ToLowerInvariant();
        var cap = Find(key);
        if (cap != null && cap.En.Length == 1) n = cap.En;
        if (key == Keys.Space) return "বুড়ো আঙুল";
        if (("`1qaz".Contains(n) && n.Length==1) || key == Keys.Tab) return "বাম কনিষ্ঠা";   // physical left column
        if ("2wsx".Contains(n) && n.Length==1) return "বাম অনামিকা";
        if ("3edc".Contains(n) && n.Length==1) return "বাম মধ্যমা";
        if ("45rfvtgb".Contains(n) && n.Length==1) return "বাম তর্জনী";
        if ("67yhnujm".Contains(n) && n.Length==1) return "ডান তর্জনী";
        if ("8ik,".Contains(n) && n.Length==1) return "ডান মধ্যমা";
        if ("9ol.".Contains(n) && n.Length==1) return "ডান অনামিকা";
        return "ডান কনিষ্ঠা";
    }

    /// <summary>
    /// Only NonSpacingMark characters get the circle, e.g. "ু" becomes "◌ু"; longer strings and
    /// other categories are returned unchanged.
    /// </summary>
    public static string Legend(string s)
    {
        // Bare combining marks are shown on a dotted circle.
        if (s.Length == 1 && char.GetUnicodeCategory(s[0])==System.Globalization.UnicodeCategory.NonSpacingMark) return "◌" + s;
        return s;
    }

    public static void Verify()
    {
        // Spot-checks the legends that the input tests and the prefix logic rely on.
        if (Find(Keys.J).Bn != "ক" || Find(Keys.F).Bn != "া" || Find(Keys.J).ShiftBn != "খ" || Find(Keys.G).Bn != "্") throw new Exception("Bengali mapping");
        if (Independent["ি"] != "ই" || Chord('ই', true, false).Item1 != Keys.G || Chord('ই', true, true).Item1 != Keys.D) throw new Exception("Independent vowels");
        // Every row must total 15 key units, e.g. the top row is thirteen 1-unit keys plus the
        // 2-unit Backspace.
        if (Rows.Count != 5 || Rows.Any(r => Math.Abs(r.Sum(k => k.Units) - 15) > .01)) throw new Exception("Keyboard row geometry");
    }
}

class GameInput : TextBox
{
    /// <summary>
    /// PendingPrefix is true only right after an unshifted G in Bangla mode; every other handled
    /// key, Backspace, Delete and the numpad clear it.
    /// </summary>
    public bool BanglaMode, PendingPrefix;
    public bool Composing { get; private set; }
    /// <summary>When false, keys pass through to the standard text box handling.</summary>
    public bool FixedLayoutEnabled = true;
    public event EventHandler Committed;
    /// <summary>
    /// System IME input is disabled so that only the fixed layout below produces characters.
    /// </summary>
    public GameInput() { ImeMode = ImeMode.Disable; }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With Ctrl or Alt held, read-only, or the fixed layout off, the standard TextBox handling
        // applies.
        if (!FixedLayoutEnabled || e.Control || e.Alt || ReadOnly) return;
        if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete) { PendingPrefix = false; return; }
        if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
        {
            int d = e.KeyCode - Keys.NumPad0; PendingPrefix = false;
            // Maps the numpad digit to a Bengali digit by index, e.g. NumPad5 gives d = 5 and "৫".
            SelectedText = BanglaMode ? "০১২৩৪৫৬৭৮৯"[d].ToString() : d.ToString();
            e.SuppressKeyPress = true; e.Handled = true; return;
        }
        string numberText = e.KeyCode == Keys.Decimal ? "." :
            e.KeyCode == Keys.Add ? "+" :
            e.KeyCode == Keys.Subtract ? "-" :
            e.KeyCode == Keys.Multiply ? "*" :
            e.KeyCode == Keys.Divide ? "/" : null;
        if (numberText != null)
        {
            PendingPrefix = false;
            SelectedText = numberText;
            e.SuppressKeyPress = true;
            e.Handled = true;
            return;
        }
        var key = BengaliKeys.Find(e.KeyCode);
        // Keys that are not in the layout, or whose Printable is false, are left unsuppressed for
        // default handling.
        if (key == null || !key.Printable) return;            // controls are deliberately not linguistic
        bool shift = e.Shift;
        // Caps Lock flips Shift only for English letters; Bangla legends ignore it.
        if (!BanglaMode && e.KeyCode>=Keys.A && e.KeyCode<=Keys.Z) shift ^= Control.IsKeyLocked(Keys.Capital);
        string text = BanglaMode ? (shift ? key.ShiftBn : key.Bn) : (shift ? key.ShiftEn : key.En);
        // The key is swallowed even when the chosen legend is empty, so such a key types nothing.
        e.SuppressKeyPress = true; e.Handled = true; if (text.Length==0) return;
        // Composition needs a pending prefix, no selection, a hasanta just before the caret, and a
        // vowel-sign key. For G then D, the ্ is selected and replaced with ই. For J, G, K, the ত
        // is not in the table, so ক্ত stays.
        if (BanglaMode && PendingPrefix && SelectionLength==0 && SelectionStart>0 && Text[SelectionStart-1]=='্' && BengaliKeys.Independent.ContainsKey(text))
        {
            PendingPrefix = false;
            Select(SelectionStart - 1, 1);
            SelectedText = BengaliKeys.Independent[text];
            return;
        }
        // Shift+G writes "।", so only unshifted G arms the prefix.
        PendingPrefix = BanglaMode && e.KeyCode == Keys.G && !shift;   // physical G emits hasanta
        SelectedText = text;
    }
    /// <summary>
    /// With the fixed layout on, printable characters from the OS layout are discarded, so text
    /// comes only from OnKeyDown; control characters such as Backspace still reach the box.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) { if (FixedLayoutEnabled && !char.IsControl(e.KeyChar)) e.Handled = true; base.OnKeyPress(e); }

    /// <summary>Key-fire hook: physical key press / simulated Bangla key touch.</summary>
    public void TypePhysical(Keys code) { OnKeyDown(new KeyEventArgs(code)); }

    /// <summary>Runs an action inside a simulated IME composition with the
    /// fixed layout switched off.</summary>
    public void VerifyComposition(Action during)
    {
        // The fixed layout is switched off while composing and restored after the end message.
        bool oldFixed=FixedLayoutEnabled; FixedLayoutEnabled=false;   // IME needs an OS WM_CHAR stream
        // Reading Handle gives the control a window if it has none. The start message must set
        // Composing, and the end message must clear it and raise Committed.
        Message m=Message.Create(Handle, 0x10D, IntPtr.Zero, IntPtr.Zero); WndProc(ref m);
        if(!Composing) throw new Exception("IME start");
        during();
        m=Message.Create(Handle, 0x10E, IntPtr.Zero, IntPtr.Zero); WndProc(ref m);
        if(Composing) throw new Exception("IME end");
        FixedLayoutEnabled=oldFixed;
    }
    protected override void WndProc(ref Message m)
    {
        // Composing is set before base processing and cleared after it, so the base handler sees
        // the box as composing for both messages.
        if (m.Msg == 0x10D) Composing = true;
        base.WndProc(ref m);
        if (m.Msg == 0x10E) { Composing = false; if (Committed != null) Committed(this, EventArgs.Empty); }
    }

    public static void VerifyFixedInput()
    {
        using (var box = new GameInput())
        {
            // Creates the window before typing. TypePhysical calls OnKeyDown directly, so
            // OnKeyPress is not involved.
            box.CreateControl(); box.BanglaMode = true;          // J = ক, F = া
            box.TypePhysical(Keys.J); box.TypePhysical(Keys.F);
            if (box.Text != "কা") throw new Exception("Direct Bengali input");
            // Clear does not reset PendingPrefix, so each case resets it explicitly.
            box.Clear(); box.PendingPrefix=false; box.TypePhysical(Keys.J); box.TypePhysical(Keys.G); box.TypePhysical(Keys.K);
            if (box.Text != "ক্ত") throw new Exception("Conjunct input");
            box.Clear(); box.PendingPrefix=false; box.TypePhysical(Keys.G); box.TypePhysical(Keys.D);  // ্ + ি
            if (box.Text != "ই") throw new Exception("Independent vowel composition");
            // Keys.Shift in the code makes e.Shift true while KeyCode stays F, simulating Shift+F.
            box.Clear(); box.PendingPrefix=false; box.TypePhysical(Keys.F | Keys.Shift);
            if (box.Text != "অ") throw new Exception("Shift Bengali input");
            box.Clear(); box.BanglaMode = false; box.TypePhysical(Keys.J); box.TypePhysical(Keys.F);
            // The check is lowercased because a locked Caps Lock on the machine flips letter case
            // in English mode.
            if (box.Text.ToLowerInvariant() != "jf") throw new Exception("English mode isolation");
            box.Clear(); box.TypePhysical(Keys.NumPad5);
            if (box.Text != "5") throw new Exception("English numpad");
            box.Clear(); box.BanglaMode=true; box.TypePhysical(Keys.NumPad5);
            if(box.Text != "৫") throw new Exception("Bangla numpad");
        }
    }
}
