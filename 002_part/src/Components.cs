/*
 * Draws two animated, double-buffered decorations: a scenic banner that heads each world and a
 * flow panel whose painted backdrop shifts with a depth value. WorldBanner runs its own timer that
 * advances a phase and repaints, so the scene, overlay and cloud drift slowly. JourneyRow paints
 * its scene once into a cached bitmap and reuses it for every background paint. The cache is
 * thrown away on resize, on a real depth change and on disposal. Both hand the scene itself to
 * WorldArt.Cover and draw their own shapes and text on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

internal class WorldBanner:Control{
    /// <summary>
    /// The phase grows by .025 every 60 ms tick, and only while Ui.Motion is true; all the drift is
    /// sine and cosine of it, so it loops smoothly.
    /// </summary>
    private readonly string title,subtitle;private readonly int world;private float phase;private readonly Timer motion=new Timer();
    /// <summary>
    /// The timer keeps ticking while the banner is hidden but repaints only when it is visible;
    /// Dispose releases it.
    /// </summary>
    public WorldBanner(int n,string heading,string sub,int width){world=n;title=heading;subtitle=sub;Size=new Size(width,245);Margin=new Padding(6,14,6,24);DoubleBuffered=true;AccessibleName=heading;motion.Interval=60;motion.Tick+=delegate{if(Ui.Motion){phase+=.025f;if(Visible)Invalidate();}};motion.Start();}
    /// <summary>
    /// The scene rectangle is 20 px wider than the control and sways from x=-13 to x=-3, so its
    /// edges never show inside the banner.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;WorldArt.Cover(g,WorldArt.Scene(world),new Rectangle(-8+(int)(Math.Sin(phase*.35f)*5),-5,Width+20,Height+12));
        // World 2 gets a dark overlay and, below, white text; every other world gets a pale
        // overlay with dark green text so the title stays readable.
        using(LinearGradientBrush overlay=new LinearGradientBrush(ClientRectangle,world==2?Color.FromArgb(210,17,35,69):Color.FromArgb(185,255,251,235),Color.Transparent,LinearGradientMode.Horizontal))g.FillRectangle(overlay,ClientRectangle);
        {
            // The cloud drifts up to 24 px either side of 63% of the width and bobs 7 px around
            // y=24.
            float cloudX=Width*.63f+(float)Math.Sin(phase)*24,cloudY=24+(float)Math.Cos(phase*.7f)*7;
            using(SolidBrush cloud=new SolidBrush(Color.FromArgb(120,Color.White))){g.FillEllipse(cloud,cloudX,cloudY,100,24);g.FillEllipse(cloud,cloudX+27,cloudY-13,55,35);}
            Color ink=world==2?Color.White:Color.FromArgb(24,73,66);
            using(Font small=new Font("Segoe UI",9,FontStyle.Bold))TextRenderer.DrawText(g,Ui.Text("TYPOVELLE  /  LEARNING ADVENTURE"),small,new Rectangle(26,24,Width/2,25),ink,TextFormatFlags.NoPadding);
            // Title and subtitle boxes are at least 300 px wide even on narrow banners, and
            // word-wrap inside them.
            using(Font largeFont=new Font("Nirmala UI",25,FontStyle.Bold))TextRenderer.DrawText(g,Ui.Text(title),largeFont,new Rectangle(25,62,Math.Max(300,Width/2-30),105),ink,TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
            using(Font subtitleFont=new Font("Nirmala UI",11,FontStyle.Bold))TextRenderer.DrawText(g,Ui.Text(subtitle),subtitleFont,new Rectangle(28,177,Math.Max(300,Width/2-40),57),ink,TextFormatFlags.WordBreak|TextFormatFlags.NoPadding);
        }}
    protected override void Dispose(bool disposing){if(disposing)motion.Dispose();base.Dispose(disposing);}
}

internal class JourneyRow:FlowLayoutPanel{
    /// <summary>
    /// The backdrop bitmap is a cache of everything painted behind the row's controls; null means
    /// it must be rebuilt on the next paint.
    /// </summary>
    public int World;float depth;Bitmap backdrop;
    public JourneyRow(){DoubleBuffered=true;BackColor=Color.FromArgb(240,248,239);Padding=new Padding(16,14,16,14);Resize+=delegate{ClearBackdrop();};}
    void ClearBackdrop(){if(backdrop!=null){backdrop.Dispose();backdrop=null;}}
    public void UpdateDepth(float value){
        // With motion off the depth is forced to 0, and it is always clamped to ±1.5.
        if(!Ui.Motion)value=0;value=Math.Max(-1.5f,Math.Min(1.5f,value));
        // Changes under .008 are ignored so tiny scroll steps don't force a full bitmap rebuild.
        if(Math.Abs(value-depth)<.008)return;
        // Invalidate(true) repaints the child controls as well as the row.
        depth=value;ClearBackdrop();Invalidate(true);
    }
    public void PaintBackdrop(Graphics target){
        // A zero-sized row can't back a Bitmap, so painting is skipped.
        if(Width<1||Height<1)return;
        if(backdrop==null){
            backdrop=new Bitmap(Width,Height);
            using(Graphics g=Graphics.FromImage(backdrop)){
                g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
                // At depth 1 the scene moves 24 px down, the cloud 24 px left, and the horizon 19
                // px up, giving layers that move at different rates.
                WorldArt.Cover(g,WorldArt.Scene(World),new Rectangle(-10,-30+(int)(depth*24),Width+20,Height+65));
                using(SolidBrush wash=new SolidBrush(Color.FromArgb(0,255,255,245)))g.FillRectangle(wash,ClientRectangle);
                using(SolidBrush cloud=new SolidBrush(Color.FromArgb(175,255,255,255)))g.FillEllipse(cloud,Width*.7f-depth*24,12+depth*10,120,28);
                int horizon=Height-22-(int)(depth*19);
using(SolidBrush hill=new SolidBrush(Color.FromArgb(118,151,111)))g.FillEllipse(hill,-45,horizon-5,Width+90,120);
using(SolidBrush hill2=new SolidBrush(World==5?Color.FromArgb(221,239,241):World==4?Color.FromArgb(204,172,199):Color.FromArgb(190,212,153)))g.FillEllipse(hill2,Width/4,horizon+4-(int)(depth*13),Width,100);
using(SolidBrush tree=new SolidBrush(World==5?Color.FromArgb(211,235,236):Color.FromArgb(64,108,78))){
    for(int ti=0;ti<2;ti++){
        // Two trees, one hanging off each edge, rise by 30 px per unit of depth.
        int tx=ti==0?-20:Width-38,ty=Height-120-(int)(depth*30);
        g.FillPolygon(tree,new[]{new Point(tx+30,ty),new Point(tx+65,ty+90),new Point(tx-5,ty+90)});g.FillRectangle(tree,tx+25,ty+75,10,60);
    }
}
using(Pen path=new Pen(Color.FromArgb(255,247,201),4){DashStyle=DashStyle.Dot})g.DrawBezier(path,20,90,Width/3,150,Width*2/3,20,Width-20,90);
            }
        }
        target.DrawImageUnscaled(backdrop,0,0);
    }
    /// <summary>
    /// Background painting is replaced entirely by the cached bitmap, so BackColor only fills the
    /// bitmap before the scene is drawn.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){PaintBackdrop(e.Graphics);}
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);}
    protected override void Dispose(bool disposing){if(disposing)ClearBackdrop();base.Dispose(disposing);}
}
