// Stand-in for MaterialDesignThemes.Wpf (MaterialDesignInXAML), which no registry here serves. It has
// only what MacroTrader's sheets use: the XAML namespace, a DataGrid combo column that shows its
// placeholder text as the hint of its editing combo box, and PackIcon, which draws the icon's path
// from the served Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class MaterialDataGridComboBoxColumn : DataGridComboBoxColumn
    {
        public string m_sPlaceHolder = "";

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateEditingElement(cell, dataItem);
            element.ToolTip = m_sPlaceHolder;
            return element;
        }
    }

    public class PackIcon : ContentControl
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(MaterialIconKind), typeof(PackIcon),
            new PropertyMetadata(default(MaterialIconKind), (d, e) => ((PackIcon)d).UpdateIcon()));

        public MaterialIconKind Kind
        {
            get { return (MaterialIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public PackIcon()
        {
            Width = 16;
            Height = 16;
            UpdateIcon();
        }

        private void UpdateIcon()
        {
            Path path = new Path { Data = Geometry.Parse(MaterialIconDataProvider.GetData(Kind)), Stretch = Stretch.Uniform };
            path.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = this });
            Content = path;
        }
    }
}
