/*
 * Three trace viewer plugins: one supplies a resource dictionary loaded from a relative pack URI,
 * one picks a custom marble template for some marbles, and one maps text prefixes to bitmap
 * images.
 */
namespace System.Reactive.Contrib.TraceViewer
{
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Reactive.Contrib.TraceViewer.Contracts;
	using System.Reactive.Contrib.Profiling.Contracts;
	public class LoadResourcesPlugin : ILoadResourcesPlugin
	{
		public ResourceDictionary[] GetResources()
		{
			var uri = new Uri("/System.Reactive.Contrib.SamplePlugin;component/Resources/CustomMarble.xaml", UriKind.Relative);

			var resource = new ResourceDictionary();
			resource.Source = uri;

			return new ResourceDictionary[] { resource };
		}
	}
	public class PseudoTemplateSelectorPlugin : IMarbleTemplateSelectorPlugin
	{
		public DataTemplate SelectTemplate(MarbleBase item, FrameworkElement element)
		{
			DataTemplate dt = null;
			bool hasSec = item.Name.ToLower().StartsWith("sec");
			// Both conditions must hold; for a name such as "Seconds", a raw value of 20 gives
			// remainder 0 and selects the custom template, while 25 does not.
			if (hasSec && Convert.ToInt32(item.RawValue) % 10 == 0)
			{
				// FindResource throws when the key is absent from the element's resource scope.
				dt = element.FindResource("CustomMarbleNextTemplate") as DataTemplate;
			}
			return dt;
		}
		public string Name
		{
			get { return GetType().Name; }
		}
	}
	public class ImageMapperPlugin : IImageMapperPlugin
	{
		public ImageSource Convert(string text)
		{
			text = text.ToLower();
			ImageSource source = null;

			if (text.StartsWith("stress", StringComparison.InvariantCultureIgnoreCase))
				source = new BitmapImage(new Uri("pack://application:,,,/System.Reactive.Contrib.SamplePlugin;component/Images/clicknrun.png"));
			else if (text.StartsWith("sec", StringComparison.InvariantCultureIgnoreCase))
				source = new BitmapImage(new Uri("pack://application:,,,/System.Reactive.Contrib.SamplePlugin;component/Images/Clock.png"));
			// Text matching neither prefix yields null.
			return source;
		}
	}
}
