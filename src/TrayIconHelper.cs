/*
 * Builds recording and paused variants of a tray icon by drawing a coloured dot over the base
 * icon. Both variants are drawn once, when Initialize is called, and the cached icons are handed
 * out afterwards. The getters fall back to the base icon when a variant is missing, and all of
 * them return null until Initialize has run.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace OBSController
{
    /// <summary>
    /// Produit des versions "enregistrement" / "pause" de l'icône CydaNia en
    /// superposant un petit point de couleur dans le coin bas-droit de l'icône
    /// de base. Rouge = enregistrement, orange = pause. Icône de base
    /// non modifiée = idle.
    /// Pas de NuGet requis : tout passe par System.Drawing.
    /// </summary>
    public static class TrayIconHelper
    {
        private static Icon _baseIcon;
        private static Icon _recordingIcon;
        private static Icon _pausedIcon;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// À appeler une fois après le chargement de l'icône de base.
        /// </summary>
        public static void Initialize(Icon baseIcon)
        {
            _baseIcon = baseIcon;
            // If drawing fails, BuildIconWithDot returns baseIcon itself, so a variant can be the
            // very same Icon object as the base.
            _recordingIcon = BuildIconWithDot(baseIcon, Color.FromArgb(220, 38, 38)); // rouge
            _pausedIcon = BuildIconWithDot(baseIcon, Color.FromArgb(234, 150, 23));    // orange
        }

        public static Icon GetBaseIcon()
        {
            return _baseIcon;
        }

        public static Icon GetRecordingIcon()
        {
            return _recordingIcon ?? _baseIcon;
        }

        public static Icon GetPausedIcon()
        {
            return _pausedIcon ?? _baseIcon;
        }

        private static Icon BuildIconWithDot(Icon baseIcon, Color dotColor)
        {
            try
            {
                // Everything is drawn at 32x32 whatever the base icon's size, and DrawImage scales
                // the base image to fill it.
                using (var composed = new Bitmap(32, 32))
                using (var g = Graphics.FromImage(composed))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                    // dessiner l'icône de base (redimensionnée)
                    using (var baseBmp = baseIcon.ToBitmap())
                    {
                        g.DrawImage(baseBmp, 0, 0, 32, 32);
                    }

                    // petit disque coloré en bas à droite, avec un léger contour blanc
                    int dotSize = 15;
                    int margin = 1;
                    int x = 32 - dotSize - margin;
                    // With dotSize 15 and margin 1, x = y = 32 - 15 - 1 = 16, so the dot covers
                    // pixels 16 to 30, and the white ring, drawn one pixel larger on each side,
                    // spans 15 to 31.
                    int y = 32 - dotSize - margin;
                    g.FillEllipse(Brushes.White, x - 1, y - 1, dotSize + 2, dotSize + 2);
                    using (var brush = new SolidBrush(dotColor))
                    {
                        g.FillEllipse(brush, x, y, dotSize, dotSize);
                    }

                    IntPtr hIcon = composed.GetHicon();
                    // GetHicon creates an unmanaged handle that the Icon from FromHandle does not
                    // own; cloning gives an independent icon, so the handle can be released right
                    // after with DestroyIcon.
                    Icon result = (Icon)Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);
                    return result;
                }
            }
            catch
            {
                return baseIcon; // repli : icône de base si la génération échoue
            }
        }
    }
}
