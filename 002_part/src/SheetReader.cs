/*
 * A window titled with a sheet's name that shows the sheet's page images (the *.png files of its
 * preview folder) one under another, in file-name order, in a scrolling panel.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal class SheetReader:Form{
    public SheetReader(string title,string previewDirectory){
        Text=title;Size=new Size(900,700);StartPosition=FormStartPosition.CenterParent;
        var pages=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.Gainsboro};
        foreach(string file in Directory.GetFiles(previewDirectory,"*.png").OrderBy(f=>f,System.StringComparer.Ordinal))pages.Controls.Add(new PictureBox{Image=Image.FromFile(file),SizeMode=PictureBoxSizeMode.AutoSize,Margin=new Padding(12)});
        Controls.Add(pages);
    }
    /// <summary>The page images are released with the window.</summary>
    protected override void Dispose(bool disposing){if(disposing)foreach(var box in Controls.OfType<FlowLayoutPanel>().SelectMany(p=>p.Controls.OfType<PictureBox>()))box.Image.Dispose();base.Dispose(disposing);}
}
