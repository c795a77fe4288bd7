/*
 * Builds one lap row's visual tree in code: a styled Border around a four-column Grid holding a
 * bold name label, a large time label, a smaller delta label and an icon. Each view binds by
 * property name to a LapRow data context. Style, spacing, font sizes and icon size come from
 * Resource, which looks first in the root element's resources and then in the application's.
 */
using Lorvodor.Capture;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Lorvodor.Capture.App;

public partial class MainPage : ContentPage
{
    private sealed partial class LapRowTemplate
    {
        /// <summary>The page whose lap list the rows are for.</summary>
        private readonly VisualElement _root;

        public LapRowTemplate(VisualElement root) => _root = root;

        internal object LoadDataTemplate()
        {
            var border = new Border();
            // The Border's look is set entirely by the resource keyed LapRow.
            border.SetValue(VisualElement.StyleProperty, Resource("LapRow"));

            // Columns are 64 units for the name, Star so the time takes the leftover width, Auto
            // for the delta, and 28 units for the icon.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(new GridLength(64)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(28)),
                },
                ColumnSpacing = (double)Resource("AxSpace2"),
            };

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
            };
            // No source is given, so the path resolves against whatever BindingContext the row
            // inherits.
            nameLabel.SetBinding(Label.TextProperty, nameof(LapRow.Name));
            nameLabel.SetValue(Label.TextColorProperty, Resource("AxColorText3"));
            // The name label has no Grid.SetColumn call, so it stays in column 0.
            grid.Children.Add(nameLabel);

            var timeLabel = new Label();
            Grid.SetColumn(timeLabel, 1);
            timeLabel.SetBinding(Label.TextProperty, nameof(LapRow.Time));
            timeLabel.SetBinding(Label.TextColorProperty, nameof(LapRow.TimeColor));
            // The cast throws if the resource holds anything other than a double.
            timeLabel.FontSize = (double)Resource("AxFontSizeH3");
            timeLabel.FontAttributes = FontAttributes.Bold;
            timeLabel.VerticalTextAlignment = TextAlignment.Center;
            grid.Children.Add(timeLabel);

            var deltaLabel = new Label();
            Grid.SetColumn(deltaLabel, 2);
            deltaLabel.SetBinding(Label.TextProperty, nameof(LapRow.Delta));
            deltaLabel.SetBinding(Label.TextColorProperty, nameof(LapRow.DeltaColor));
            deltaLabel.FontSize = (double)Resource("AxFontSizeBodySm");
            deltaLabel.FontAttributes = FontAttributes.Bold;
            deltaLabel.VerticalTextAlignment = TextAlignment.Center;
            grid.Children.Add(deltaLabel);

            var icon = new IconView();
            Grid.SetColumn(icon, 3);
            icon.SetBinding(IconView.KindProperty, nameof(LapRow.Icon));
            icon.SetBinding(IconView.ColorProperty, nameof(LapRow.IconColor));
            icon.WidthRequest = (double)Resource("AxSizeIconMd");
            icon.HeightRequest = (double)Resource("AxSizeIconMd");
            // One IconHint value feeds both the tooltip and the screen-reader description.
            icon.SetBinding(ToolTipProperties.TextProperty, nameof(LapRow.IconHint));
            icon.SetBinding(SemanticProperties.DescriptionProperty, nameof(LapRow.IconHint));
            grid.Children.Add(icon);

            border.Content = grid;
            return border;
        }

        private object Resource(string key)
        {
            // A key found on the root shadows the same key at application level; a null root skips
            // this lookup.
            if (_root is VisualElement page && page.Resources.TryGetValue(key, out var local))
                return local;
            // The dictionary indexer throws if the key is in neither dictionary.
            return Application.Current!.Resources[key];
        }
    }
}
