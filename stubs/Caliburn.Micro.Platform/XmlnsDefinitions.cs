// Stand-in for Caliburn.Micro's WPF platform: the XAML namespace views use as xmlns:cal.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]
