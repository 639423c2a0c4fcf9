/*
 * Draws WinForms menus and tool strips in a dark, flat style. The renderer fills strip and
 * image-margin backgrounds with one dark color, paints hovered or pressed items as rounded
 * rectangles, centers menu item text vertically, draws separators as a thin inset line and skips
 * borders. It passes a matching color table to its base class so that anything left to
 * ToolStripProfessionalRenderer uses the same palette.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OBSController
{
    public class ModernMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// These five colors repeat the RGB values in ModernColorTable, so changing one here does
        /// not change what the base renderer draws from the table.
        /// </summary>
        private readonly Color _backgroundColor = Color.FromArgb(32, 32, 32);     // Fond sombre moderne
        private readonly Color _hoverColor = Color.FromArgb(55, 71, 79);          // Gris-bleu pour le survol
        private readonly Color _selectedColor = Color.FromArgb(41, 98, 255);      // Bleu vif pour la sélection
        private readonly Color _textColor = Color.FromArgb(232, 234, 237);        // Texte quasi-blanc
        private readonly Color _separatorColor = Color.FromArgb(95, 99, 104);     // Gris moyen pour les séparateurs

        /// <summary>
        /// Giving the base class the dark color table keeps the parts not overridden below
        /// consistent with the colors used here.
        /// </summary>
        public ModernMenuRenderer() : base(new ModernColorTable()) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Insets the highlight by 2 pixels on each side, so a 100 by 22 item gets a 96 by 18
            // shape starting at (2, 2).
            var rect = new Rectangle(2, 2, e.Item.Width - 4, e.Item.Height - 4);

            // Unselected items are not painted here, so the strip background shows through them.
            if (e.Item.Selected && !(e.Item is ToolStripSeparator))
            {
                // A pressed item is filled with the blue selection color and an item that is only
                // hovered gets the grey-blue color. The path and brush are disposed when the block
                // ends.
                using (var path = CreateRoundedRectPath(rect, 6)) // Coins plus arrondis
                using (var brush = new SolidBrush(e.Item.Pressed ? _selectedColor : _hoverColor))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                }
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e.Item is ToolStripMenuItem && !(e.Item is ToolStripSeparator))
            {
                var rect = e.TextRectangle;
                // Centers the text vertically with integer division. For an item 22 high with text
                // 16 high, Y becomes 3.
                rect.Y = (e.Item.Height - rect.Height) / 2;
                e.TextRectangle = rect;
            }
            // The base renderer still draws the text, but it uses the adjusted rectangle.
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Leaves 50 pixels free at each end, 3 pixels from the top. On an item 200 wide the
            // line runs from x = 50 to x = 150.
            var bounds = new Rectangle(50, 3, e.Item.Width - 100, 1); // Séparateur plus fin et décalé
            using (var pen = new Pen(_separatorColor))
            {
                e.Graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
            }
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var brush = new SolidBrush(_backgroundColor))
            {
                // AffectedBounds covers the area being repainted, so the whole strip or drop-down
                // is filled flat instead of with the base gradient.
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Leaving this empty stops the base renderer from drawing any strip border.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Pas de bordure moderne (design flat)
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            // Fills the image column with the plain background so that it does not stand out as a
            // separate gradient band.
            using (var brush = new SolidBrush(_backgroundColor))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        /// <summary>
        /// Builds a closed outline from four quarter arcs of diameter 2 × radius, going clockwise
        /// from the top-left corner, and CloseFigure joins them with straight edges. The caller
        /// owns and disposes the returned path.
        /// </summary>
        private GraphicsPath CreateRoundedRectPath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Colors the base renderer reads for anything the overrides above leave to it. Hover is
    /// grey-blue and pressed is blue, matching the renderer's fields.
    /// </summary>
    public class ModernColorTable : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Color.FromArgb(55, 71, 79);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(55, 71, 79);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(55, 71, 79);
        public override Color MenuItemPressedGradientBegin => Color.FromArgb(41, 98, 255);
        public override Color MenuItemPressedGradientEnd => Color.FromArgb(41, 98, 255);
        public override Color MenuBorder => Color.FromArgb(32, 32, 32);
        /// <summary>
        /// A transparent item border means a selected item shows only the rounded fill, with no
        /// rectangle outline.
        /// </summary>
        public override Color MenuItemBorder => Color.Transparent;
        public override Color ToolStripDropDownBackground => Color.FromArgb(32, 32, 32);
        public override Color ImageMarginGradientBegin => Color.FromArgb(32, 32, 32);
        public override Color ImageMarginGradientMiddle => Color.FromArgb(32, 32, 32);
        public override Color ImageMarginGradientEnd => Color.FromArgb(32, 32, 32);
        public override Color SeparatorDark => Color.FromArgb(95, 99, 104);
        public override Color SeparatorLight => Color.FromArgb(95, 99, 104);
    }
}
