// Stand-in for Divelements.SandRibbon, a commercial WPF ribbon control library: the plain layout
// shared by its item containers.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Divelements.SandRibbon
{
    internal static class RibbonLayout
    {
        /// <summary>
        /// Items laid out left to right.
        /// </summary>
        internal static readonly ItemsPanelTemplate HorizontalPanel = CreateHorizontalPanel();

        private static ItemsPanelTemplate CreateHorizontalPanel()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var template = new ItemsPanelTemplate(panel);
            template.Seal();
            return template;
        }

        /// <summary>
        /// Template of a headered items control: the items, with the header below them (group) or
        /// above them (tab).
        /// </summary>
        internal static ControlTemplate ItemsTemplate(Type targetType, bool headerBelow)
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(DockPanel.LastChildFillProperty, true);

            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, headerBelow ? Dock.Bottom : Dock.Top);
            header.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dock.AppendChild(header);

            dock.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(dock);

            var template = new ControlTemplate(targetType) { VisualTree = border };
            template.Seal();
            return template;
        }
    }
}
