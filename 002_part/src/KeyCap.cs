/*
 * One key of the fixed layout in BengaliKeys.Rows: its physical code, English and Bengali legends
 * (plain and shifted) and its width in key units. Control keys (Backspace, Tab, Shift, arrows...)
 * have an empty shifted legend, which is what marks them as not printable; Space types a blank.
 */
using System.Windows.Forms;

public class KeyCap
{
    public readonly Keys Code;
    public readonly string En, ShiftEn, Bn, ShiftBn;
    public readonly float Units;
    public KeyCap(Keys code, string en, string shiftEn, string bn, string shiftBn, float units)
    { Code = code; En = en; ShiftEn = shiftEn; Bn = bn; ShiftBn = shiftBn; Units = units; }
    public bool Printable { get { return ShiftEn.Length > 0; } }
}
