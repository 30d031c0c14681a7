// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: the XML
// namespace under which XAML files name its controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.divelements.co.uk/wpf/sandribbon", "Divelements.SandRibbon")]
[assembly: XmlnsPrefix("http://schemas.divelements.co.uk/wpf/sandribbon", "sr")]
