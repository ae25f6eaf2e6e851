using System.Drawing;

namespace ExcelAiAddin.Vsto.UI.Screensaver
{
    /// <summary>
    /// The Excel window as it was when the screensaver started: its bounds on the screen.
    /// </summary>
    internal sealed class SpreadsheetSnapshot
    {
        public Rectangle WindowBounds { get; set; }
    }

    /// <summary>
    /// One visible cell's text, where it stands relative to the window and how it looks, from
    /// which the screensaver starts its particles.
    /// </summary>
    internal sealed class CellTextParticleSeed
    {
        public string Text { get; set; }
        public RectangleF Bounds { get; set; }
        public Color TextColor { get; set; }
        public Color BackColor { get; set; }
        public float FontSize { get; set; }
        public double InitialDelaySeconds { get; set; }
    }
}
