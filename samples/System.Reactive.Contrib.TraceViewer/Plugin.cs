/*
 * Maps trace text to an icon: text starting with "stress" in any letter case gets a bitmap loaded
 * from a pack URI resource, and all other text gets null.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reactive.Contrib.TraceViewer.Contracts;

namespace System.Reactive.Contrib.TraceViewer
{
    /// <summary>
    /// The plugin needs to implement IImageMapperPlugin.
    /// </summary>
    public class Plugin : IImageMapperPlugin
    {
        public ImageSource Convert(string text)
        {
            ImageSource image = null;

            // The invariant culture, ignoring case, makes "Stress run" and "STRESS" both match
            // whatever the current culture is; null text would throw here.
            if (text.StartsWith("stress",
                StringComparison.InvariantCultureIgnoreCase))
                image = new BitmapImage(
                    new Uri(
                        "pack://application:,,,/System.Reactive.Contrib" +
                        ".SamplePlugin;component/clicknrun.png"));

            return image;
        }

    }
}
