/*
 * Runs a letter-typing round in a maximized window. A BalloonRound holds the letters, target,
 * score, mistakes and timing; the form turns what is typed into round.Type calls and paints five
 * balloons, a figure that hops between them, a countdown bar and a status line. A 30 ms timer
 * advances the round against a shared Stopwatch and repaints. ValidateInput checks each attempt
 * and then clears the box. Nothing is accepted until Start or Restart is pressed, and choosing a
 * pace drops back to that waiting state. Two public Verify methods drive the same paths and throw
 * on any unexpected state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

class BalloonGame : Form
{
    private readonly BalloonRound round;
    private readonly bool bangla;
    private readonly Stopwatch clock = new Stopwatch();
    private readonly Timer animation = new Timer(), composition = new Timer();
    private readonly GameInput input;
    private readonly Label status;
    private readonly Button restart;
    private readonly ComboBox difficulty;
    private readonly PolyphonicWave click, error;
    private readonly MemoryStream clickStream, errorStream;
    private bool clearing, ready, reportedFailure;
    /// <summary>
    /// Both start ten seconds in the past, so the 0.45 s hop and the 0.3 s wrong-key ring flash are
    /// already over before anything is typed; Restart resets them the same way.
    /// </summary>
    private double hopAt = -10, errorAt = -10;
    /// <summary>
    /// Slot the figure hops from. It is captured before a correct key moves the active balloon.
    /// </summary>
    private int fromSlot;
    /// <summary>
    /// Game time in seconds. It freezes when the clock stops after a win and drops to zero on
    /// Restart, and every stored time stamp (hopAt, errorAt, the round's own) is on this scale.
    /// </summary>
    private double Now { get { return clock.Elapsed.TotalSeconds; } }

    string TextFor(string bn, string en) { return Ui.Language == "en" ? en : bn; }

    public BalloonGame(bool bn) : this(bn, bn ? "অআইকখ" : "fj", 5) { }

    public BalloonGame(bool bn, string learned, int checkpoint)
    {
        bangla = bn;
        // The round starts with both flags false, and Configure is not called here, because index
        // 0 is selected before the pace handler is attached.
        round = new BalloonRound(learned, checkpoint, false, false);
        Text = TextFor(
            "বেলুন অভিযান · লেসন " + checkpoint,
            "Balloon adventure · lesson " + checkpoint);
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(900, 700);
        BackColor = Color.FromArgb(239, 247, 251);
        ForeColor = Color.FromArgb(41, 65, 83);
        Font = new Font("Nirmala UI", 12f);
        DoubleBuffered = true; KeyPreview = true;

        var bar = new FlowLayoutPanel {
            Dock = DockStyle.Top, Height = 150, Padding = new Padding(14),
            BackColor = Color.White, WrapContents = true
        };
        Action<string,Action> b = (text, action) => {
            var button = new Button { Text = text, Width = 145, Height = 38, FlatStyle = FlatStyle.Flat };
            button.Click += delegate { action(); };
            bar.Controls.Add(button);
        };
        b(TextFor("← স্কিপ / ফিরুন", "← Skip / Back"), delegate { Close(); });
        restart = new Button {
            Name = "game-start",
            Text = TextFor("শুরু করো ▶", "Start ▶"),
            Width = 160, Height = 38,
            FlatStyle = FlatStyle.Flat
        };
        restart.Click += delegate { Restart(); };
        bar.Controls.Add(restart);
        difficulty = new ComboBox {
            Name = "game-difficulty",
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 230,
            AccessibleName = TextFor("গেমের গতি", "Game pace")
        };
        difficulty.Items.AddRange(new object[] {
            TextFor("স্বাভাবিক গতি", "Standard pace"),
            TextFor("সহজ · দ্বিগুণ সময়", "Easy · twice the time"),
            TextFor("সময়ের চাপ ছাড়া", "Untimed practice")
        });
        // Set before the SelectedIndexChanged handler is attached further down, so it does not
        // reset anything during construction.
        difficulty.SelectedIndex = 0;
        bar.Controls.Add(difficulty);
        status = new Label{
            Name="game-status", AutoSize=true,
            MaximumSize=new Size(900, 0), Padding=new Padding(10,7,0,0),
            AccessibleRole=AccessibleRole.StatusBar
        };
        bar.SetFlowBreak(difficulty, true);
        bar.Controls.Add(status);
        // Keeps the status label wrapping inside the bar: its width follows the bar minus 48 px,
        // but never less than 400 px.
        bar.SizeChanged += delegate {
            status.MaximumSize = new Size(Math.Max(400, bar.ClientSize.Width - 48), 0);
        };
        Controls.Add(bar);

        input = new GameInput{BanglaMode=bn,Dock=DockStyle.Bottom,Font=new Font("Nirmala UI",24f),BackColor=Color.White,ForeColor=Color.FromArgb(41,65,83),ShortcutsEnabled=false,Enabled=false};
        Controls.Add(input);
        // The click stream is requested with false and the error stream with true. Both streams
        // stay open for the players and are disposed only on close, after the players.
        clickStream=Studio.AudioStream(false); errorStream=Studio.AudioStream(true);
        click=new PolyphonicWave(clickStream); error=new PolyphonicWave(errorStream);
        click.Load(); error.Load();
        // Changing pace aborts any running round: the clock resets, the hop and error stamps go back
        // into the past, input is disabled and ready goes false, so the new pace applies only after
        // Start is pressed.
        difficulty.SelectedIndexChanged+=delegate{composition.Stop();clock.Reset();hopAt=errorAt=-10;fromSlot=0;ready=false;round.Configure(difficulty.SelectedIndex==1,difficulty.SelectedIndex==2);input.Enabled=false;reportedFailure=false;restart.Text=TextFor("শুরু করো ▶","Start ▶");UpdateStatus();Invalidate();};
        // A text change counts as an attempt only when no programmatic clear is running, no prefix
        // key is pending and no composition is open; Committed runs the check directly. Shift,
        // Control or Alt alone make no click.
        input.TextChanged+=delegate{if(!clearing&&!input.PendingPrefix&&!input.Composing)ValidateInput();};input.Committed+=delegate{ValidateInput();};input.KeyDown+=delegate(Object s,KeyEventArgs e){if(e.KeyCode!=Keys.ShiftKey&&e.KeyCode!=Keys.ControlKey&&e.KeyCode!=Keys.Menu)click.Play();};
        // While ready, each tick advances the round. reportedFailure makes the failure handling
        // (stop, disable input, error sound, relabel) run once per round. Repainting continues
        // when not ready, so the balloons keep bobbing.
        animation.Interval=30;animation.Tick+=delegate{if(ready){round.Advance(Now);if(round.Failed&&!reportedFailure){reportedFailure=true;composition.Stop();input.Enabled=false;error.Play();restart.Text=TextFor("আবার শুরু ↻","Restart ↻");}}UpdateStatus();Invalidate();};
        animation.Start();
        // KeyPreview, set above, lets the form see Escape even while the input box has focus.
        Ui.Attach(this); KeyDown+=delegate(object s,KeyEventArgs e){if(e.KeyCode==Keys.Escape)Close();};
        FormClosed+=delegate{animation.Dispose();composition.Dispose();clock.Stop();click.Dispose();error.Dispose();clickStream.Dispose();errorStream.Dispose();};
        UpdateStatus();
    }

    void Restart()
    {
        // Zeroes the clock and the round and pushes the hop and error stamps back into the past,
        // so no stale animation carries over.
        composition.Stop(); clock.Restart(); round.Restart(0); reportedFailure=false; ready=true; input.PendingPrefix=false; hopAt=errorAt=-10; fromSlot=0;
        // The clearing flag brackets Clear, so the TextChanged it raises is not taken as an
        // attempt.
        clearing = true; input.Clear(); clearing = false; input.Enabled = true;
        restart.Text = TextFor("আবার শুরু ↻", "Restart ↻");
        input.Focus(); UpdateStatus(); Invalidate();
    }

    void ValidateInput()
    {
        // Attempts are ignored before Start, after the round ends, and for an empty box.
        if (clearing || !ready || round.Won || round.Failed || input.Text.Length == 0) return;
        string typed = input.Text.Normalize();
        int activeBefore = round.Active;
        // Both sides are Unicode-normalized and compared ignoring case, so composed and decomposed
        // forms of one letter match, as do "F" and "f". A wrong entry reaches round.Type as '\0'.
        bool ok = round.Type(string.Equals(typed, round.Target.ToString().Normalize(),
            StringComparison.OrdinalIgnoreCase) ? round.Target : '\0', Now);
        if (ok) { fromSlot = activeBefore; hopAt = Now; }
        else if (!round.Failed) { errorAt = Now; error.Play(); }
        clearing = true; input.Clear(); clearing = false;
        if (round.Won) {
            // Stopping the clock freezes Now, so bobbing and the countdown stop at their final
            // values.
            clock.Stop();
            input.Enabled = false;
            restart.Text = TextFor("আবার খেলো ↻", "Play again ↻");
        }
        UpdateStatus(); Invalidate();
    }

    string ReviewNote()
    {
        // Lists at most six letters, most-mistyped first, each as "letter (count)" separated by
        // two spaces.
        if (round.Weak.Count > 0)
            return TextFor("আবার চর্চা করো: ", "Practise again: ") +
                string.Join("  ", round.Weak.OrderByDescending(p => p.Value)
                    .Take(6).Select(p => p.Key + " (" + p.Value + ")").ToArray());
        return TextFor("ভুল হয়নি। এবার লেসনে ফিরে চর্চা করো।",
            "No wrong keys this round. Continue with a lesson.");
    }

    void UpdateStatus()
    {
        // Speed text shows either "No time limit" or the per-letter seconds. It is reused in the
        // waiting line and in the untimed playing line.
        string speed = round.Untimed
            ? TextFor("সময়ের চাপ নেই", "No time limit")
            : TextFor("প্রতি অক্ষরে ", "Per letter: ") + round.PerLetterSeconds +
                TextFor(" সেকেন্ড", " seconds");
        // Four states in order: waiting for Start, failed, won, playing. The countdowns are
        // rounded up, so 2.1 s left shows as 3s.
        status.Text = !ready ? TextFor("লেসন ", "Lesson ") + round.Checkpoint + " · " + speed +
            TextFor(" · শুধু শেখা অক্ষর · লক্ষ্য ২০টি", " · learned letters only · goal: 20") :
            round.Failed ? TextFor("সময় শেষ! বেলুন ফেটেছে। আবার শুরু করো অথবা স্কিপ করো। ",
                "Time is up! Restart or skip. ") + ReviewNote() :
            round.Won ? TextFor("২০টি অক্ষর শেষ। ", "20 letters completed. ") + ReviewNote() :
            TextFor("এবার লেখো: ", "Type now: ") + round.Target +
            " · " + TextFor("সঠিক ", "Correct ") + round.Score + " / 20 · " +
            TextFor("ভুল ", "Errors ") + round.Mistakes + " · " +
            (round.Untimed ? speed :
                TextFor("অক্ষর ", "Letter ") + Math.Ceiling(round.LetterLeft(Now)) + "s · " +
                TextFor("রাউন্ড ", "Round ") + Math.Ceiling(round.RoundLeft(Now)) + "s");
    }

    /// <summary>
    /// Drives ten letters through simulated physical keys and throws unless each one scores with no
    /// mistakes.
    /// </summary>
    public void VerifyBengaliGameplay()
    {
        Restart();
        for (int i = 0; i < 10; i++) {
            int before = round.Score;
            // For this one code point, the first key must be held as a prefix without scoring or
            // counting a mistake, and the second key completes it.
            if (round.Target == (char)2439) {
                input.TypePhysical(Keys.G);
                if (round.Score != before || round.Mistakes != 0)
                    throw new Exception("Game vowel prefix");
                input.TypePhysical(Keys.D);
            }
            else input.TypePhysical(Keys.E);
            if (round.Score != before + 1 || round.Mistakes != 0)
                throw new Exception("Physical Bengali game input");
        }
    }
    public void VerifyGameplay()
    {
        // Assigning input.Text raises TextChanged, which runs ValidateInput the same way typing
        // does.
        BalloonRound.Verify(); Restart();
        input.Text = round.Target.ToString();
        if (round.Score != 1) throw new Exception("UI correct input");
        // A wrong entry must count one mistake against the current target, and the target stays
        // the same.
        char first = round.Target; input.Text = "1";
        if (round.Mistakes != 1 || round.Weak[first] != 1)
            throw new Exception("UI error input");
        // Nineteen more correct letters bring the score to the 20 that wins. The win must disable
        // input, stop the clock and list the mistyped letter in the status.
        for (int i = 1; i < BalloonRound.Goal; i++) input.Text = round.Target.ToString();
        if (!round.Won || input.Enabled || clock.IsRunning ||
            !status.Text.Contains(first + " (1)")) throw new Exception("UI completion feedback");
        Restart();
        if (round.Score != 0 || round.Failed || !input.Enabled || round.Weak.Count != 0)
            throw new Exception("UI restart");
        // Selecting a pace must return to waiting, with input disabled, until Start is clicked.
        difficulty.SelectedIndex = 1;
        if (ready || input.Enabled || !round.Easy) throw new Exception("Easy selection");
        restart.PerformClick();
        if (round.PerLetterSeconds < 10 || !input.Enabled) throw new Exception("Easy start");
        // In untimed mode, advancing to a huge time must not fail the round.
        difficulty.SelectedIndex = 2; restart.PerformClick(); round.Advance(100000);
        if (round.Failed || !round.Untimed || !input.Enabled) throw new Exception("Untimed input");
        for (int i = 0; i < BalloonRound.Goal; i++) input.Text = round.Target.ToString();
        if (!round.Won || input.Enabled) throw new Exception("Untimed UI completion");
        difficulty.SelectedIndex = 0; Restart();
        if (round.Easy || round.Untimed || round.Failed || round.Score != 0)
            throw new Exception("Standard mode reset");
    }

    PointF BalloonPosition(int slot)
    {
        float x = ClientSize.Width, y = ClientSize.Height;
        // The five slots sit at 14%, 32%, 50%, 68% and 86% of the width; for example, slot 2 at
        // width 1000 gives x = 500. The vertical bob of ±12 px is phase-shifted per slot and
        // applies only when motion is on.
        return new PointF(x * (.14f + slot * .18f), y * .29f +
            (Ui.Motion ? (float)Math.Sin(Now * 1.5 + slot) * 12 : 0));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = ClientSize.Width, h = ClientSize.Height;
        // The sky starts at y = 150, below the 150 px button bar, and its height is kept at least
        // 1.
        using (var sky = new LinearGradientBrush(new Rectangle(0, 0, w, h),
            Color.FromArgb(62, 148, 194), Color.FromArgb(130, 205, 219), 90f))
            g.FillRectangle(sky, 0, 150, w, Math.Max(1, h - 150));
        using (var cloud = new SolidBrush(Color.FromArgb(85, 242, 252, 255)))
            for (int i = 0; i < 6; i++) {
                // Six clouds are spaced 227 px apart and wrap at the window width. Odd clouds sit
                // 45 px lower.
                float x = (i * 227 + 70) % w;
                g.FillEllipse(cloud, x, 140 + i % 2 * 45, 130, 35);
                g.FillEllipse(cloud, x + 30, 120 + i % 2 * 45, 60, 55);
            }
        Color[] colors = { Color.FromArgb(137, 232, 193), Color.FromArgb(186, 160, 255),
            Color.FromArgb(255, 202, 123), Color.FromArgb(255, 156, 179), Color.FromArgb(126, 207, 255) };
        // r uses integer division: at width 1000, r = 100 and the balloon is 120 tall. It is
        // capped at 120.
        float r = Math.Min(120, w / 10), height = r * 1.2f;
        for (int i = 0; i < 5; i++) {
            PointF c = BalloonPosition(i); bool active = i == round.Active;
            if (round.Failed && active) {
                using (var burst = new Pen(colors[i], 4))
                    for (int j = 0; j < 10; j++) {
                        double angle = j * Math.PI / 5;
                        float distance = 25 + (float)Math.Min(1, Now - round.FailureAt) * 65;
                        g.DrawLine(burst, c.X + (float)Math.Cos(angle) * distance,
                            c.Y + height / 2 + (float)Math.Sin(angle) * distance,
                            c.X + (float)Math.Cos(angle) * (distance + 15),
                            c.Y + height / 2 + (float)Math.Sin(angle) * (distance + 15));
                    }
                // A popped balloon draws only its burst: no body, ring or letter.
                continue;
            }
            using (var b = new SolidBrush(colors[i]))
                g.FillEllipse(b, c.X - r / 2, c.Y, r, height);
            if (active)
                using (var pen = new Pen(Now - errorAt < .3 ? Color.Salmon : Color.White, 4))
                    g.DrawEllipse(pen, c.X - r / 2 - 6, c.Y - 6, r + 12, height + 12);
            if (active)
                using (var arrow = new Font("Segoe UI", 17, FontStyle.Bold))
                    g.DrawString("▼", arrow, Brushes.MidnightBlue, c.X - 12, c.Y - 35);
            using (var gloss = new SolidBrush(Color.FromArgb(95, 255, 255, 255)))
                g.FillEllipse(gloss, c.X - r / 3, c.Y + 15, 17, 30);
            g.DrawLine(Pens.LightSteelBlue, c.X, c.Y + height, c.X, c.Y + height + 65);
            using (var font = new Font("Nirmala UI", 32, FontStyle.Bold)) {
                string glyph = round.Letters[i].ToString();
                SizeF size = g.MeasureString(glyph, font);
                g.DrawString(glyph, font, Brushes.MidnightBlue, c.X - size.Width/2,
                    c.Y + height/2 - size.Height/2);
            }
        }
        PointF target = BalloonPosition(round.Active);
        // The figure rests 85 px below the active balloon's bottom.
        float figureX = target.X, figureY = target.Y + height + 85;
        // Hop progress goes from 0 to 1 over 0.45 s. At t = 0.5 the figure is halfway between
        // slots and 90 px higher because of the sine arc.
        double t = Math.Min(1, Math.Max(0, (Now - hopAt) / .45));
        if (Ui.Motion && t < 1 && !round.Failed && !round.Won) {
            PointF from = BalloonPosition(fromSlot);
            figureX = from.X + (target.X - from.X) * (float)t;
            figureY = from.Y + height + 85 + (target.Y - from.Y) * (float)t -
                (float)Math.Sin(t * Math.PI) * 90;
        }
        // On failure the figure falls 480·s² px as s seconds pass after FailureAt, or is pushed a
        // full window height down when motion is off.
        if (round.Failed) figureY += Ui.Motion
            ? (float)(480 * Math.Pow(Math.Max(0, Now - round.FailureAt), 2)) : h;
        // Drawing stops once the figure is more than 120 px below the window.
        if (figureY < h + 120) using (var fur = new SolidBrush(Color.FromArgb(163, 111, 77)))
        using (var paleFur = new SolidBrush(Color.FromArgb(249, 207, 159)))
        using (var pen = new Pen(Color.FromArgb(163, 111, 77), 10)) {
            g.DrawLine(pen, figureX - 15, figureY + 24, figureX, figureY - 20);
            g.DrawLine(pen, figureX + 18, figureY + 24, figureX + 29, figureY + 42);
            g.DrawLine(pen, figureX - 10, figureY + 66, figureX - 25, figureY + 83);
            g.DrawLine(pen, figureX + 13, figureY + 66, figureX + 28, figureY + 83);
            g.DrawArc(pen, figureX - 68, figureY + 23, 65, 55, 25, 270);
            g.FillEllipse(fur, figureX - 22, figureY + 20, 48, 55);
            g.FillEllipse(paleFur, figureX - 10, figureY + 32, 25, 31);
            g.FillEllipse(fur, figureX - 40, figureY - 25, 22, 26);
            g.FillEllipse(fur, figureX + 21, figureY - 25, 22, 26);
            g.FillEllipse(fur, figureX - 29, figureY - 37, 65, 63);
            g.FillEllipse(paleFur, figureX - 21, figureY - 26, 49, 45);
            g.FillEllipse(Brushes.MidnightBlue, figureX - 11, figureY - 11, 5, 7);
            g.FillEllipse(Brushes.MidnightBlue, figureX + 11, figureY - 11, 5, 7);
            g.DrawArc(Pens.SaddleBrown, figureX - 7, figureY, 23, 10, 0, 180);
        }
        if (ready && !round.Failed && !round.Won && !round.Untimed) {
            // The bar shrinks with the letter time left; with 5 s per letter and 1 s left, the
            // ratio is 0.2, so the bar is a fifth of its width and salmon because it is under
            // 0.25.
            float ratio = (float)(round.LetterLeft(Now) / round.PerLetterSeconds);
            using (var timer = new SolidBrush(ratio < .25 ? Color.Salmon : Color.FromArgb(137,232,193)))
                g.FillRectangle(timer, 30, h - 145, (w - 60) * ratio, 7);
        }
        using (var instruction = new Font("Nirmala UI", 15)) {
            // Picks the hint by the same state order as the status line. Bengali mode adds a note
            // that the fixed key layout is active.
            string text = !ready ? TextFor("গতি বেছে নিয়ে শুরু করো চাপো।", "Choose a pace, then press Start.") :
                round.Failed ? TextFor("বেলুন ফেটেছে — নতুন রাউন্ড শুরু করো।", "Balloon popped — start a new round.") :
                round.Won ? TextFor("আবার খেলতে পারো অথবা স্কিপ / ফিরুন চাপো।",
                    "Play again or select Skip / Back.") :
                bangla ? TextFor("▼ চিহ্নের বেলুনের অক্ষর লেখো · নিজস্ব বিজয়-বিন্যাস ইনপুট চালু",
                    "Type the ▼ balloon letter · fixed Bengali key layout is active") :
                TextFor("▼ চিহ্নের বেলুনের অক্ষর লেখো।", "Type the letter on the ▼ balloon.");
            g.DrawString(text, instruction, Brushes.MidnightBlue, 30, h - 122);
        }
    }
}
