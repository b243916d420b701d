using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AetherWall;

public partial class ModernWindow
{
    private static class ItemTemplates
    {
        public static Control LibraryCard()
        {
            // Each card takes 246 px across (236 wide plus a 10 px right margin). Clipping keeps
            // the UniformToFill preview from drawing past the card's edges.
            var card = new Border
            {
                Width = 236,
                Margin = new Thickness(0, 0, 10, 12),
                ClipToBounds = true
            };
            card.Classes.Add("card");

            var content = new StackPanel();
            card.Child = content;

            var previewArea = new Grid
            {
                Height = 142,
                Background = new ImmutableSolidColorBrush(0xFF242B37u)
            };
            content.Children.Add(previewArea);

            var preview = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            // Paths resolve against each item's DataContext; a path the item lacks leaves the
            // control at its default.
            preview.Bind(Image.SourceProperty, new Binding("PreviewBitmap"));
            previewArea.Children.Add(preview);

            var badge = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(12, 12, 12, 12),
                Background = new ImmutableSolidColorBrush(0xD9101621u),
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(7, 4, 7, 4)
            };
            // Grid children overlap in the order added, so the badge must come after the image to
            // stay on top.
            previewArea.Children.Add(badge);

            var mode = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 1
            };
            mode.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            badge.Child = mode;

            var details = new StackPanel
            {
                Margin = new Thickness(16, 16, 16, 16),
                Spacing = 7
            };
            content.Children.Add(details);

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            details.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 12
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Description"));
            // No Foreground is set here; the colour comes from a style matching the "muted" class.
            subtitle.Classes.Add("muted");
            details.Children.Add(subtitle);

            // The gap from subtitle to hint is 27 px: 7 spacing + 6 margin + 1 line + 6 margin + 7
            // spacing.
            var divider = new Border
            {
                Height = 1,
                Background = new ImmutableSolidColorBrush(0xFF293342u),
                Margin = new Thickness(0, 6, 0, 6)
            };
            details.Children.Add(divider);

            var action = new TextBlock
            {
                FontSize = 11
            };
            action.Bind(TextBlock.TextProperty, new Binding("DetailsLabel"));
            action.Classes.Add("muted");
            details.Children.Add(action);

            return card;
        }

        public static Control WorkshopEntry()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(10, 10, 10, 10),
                Spacing = 4
            };

            var title = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeight.SemiBold
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Author"));
            subtitle.Classes.Add("muted");
            panel.Children.Add(subtitle);

            // Wrapping happens only when the panel is given a finite width; otherwise the text
            // stays on one line.
            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            panel.Children.Add(description);

            return panel;
        }
    }
}
