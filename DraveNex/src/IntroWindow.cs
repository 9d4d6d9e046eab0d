/*
 * Builds a right-to-left window that lists the given packs and lets the user pick one. Each list
 * row carries its GamePack in the item's Tag, and SelectedPack reads it back for the caller once
 * the window has closed. Setting DialogResult closes the window only when it was opened with
 * ShowDialog; on a window opened with Show the assignment throws.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DraveNex
{
    /// <summary>
    /// Lists the packs with their title and description. The confirm button is enabled once a pack is
    /// chosen and closes the dialog with true; the other closes it with false.
    /// </summary>
    public class IntroWindow : Window
    {
        private readonly ListBox packList = new ListBox { Margin = new Thickness(12) };

        public IntroWindow(List<GamePack> packs)
        {
            Title = "پکیج\u200Cهای پیشنهادی بازی";
            Width = 480;
            Height = 400;
            FlowDirection = FlowDirection.RightToLeft;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            foreach (var pack in packs)
            {
                // Each pack becomes its own ListBoxItem with the pack in Tag, which SelectedPack
                // relies on; an empty pack list leaves nothing to pick, so confirm stays disabled.
                packList.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock { Text = pack.Title + "\n" + pack.Description, TextWrapping = TextWrapping.Wrap },
                    Tag = pack
                });
            }

            var confirmButton = new Button { Content = "دریافت پکیج", IsEnabled = false, Margin = new Thickness(6), Padding = new Thickness(12, 4, 12, 4) };
            var cancelButton = new Button { Content = "انصراف", Margin = new Thickness(6), Padding = new Thickness(12, 4, 12, 4) };
            // This is recomputed on every selection change, so clearing the selection disables
            // confirm again.
            packList.SelectionChanged += (sender, args) => confirmButton.IsEnabled = SelectedPack != null;
            confirmButton.Click += (sender, args) => DialogResult = true;
            cancelButton.Click += (sender, args) => DialogResult = false;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(confirmButton);
            buttons.Children.Add(cancelButton);

            // The buttons are added before the list because a DockPanel lets its last child fill
            // the remaining space, so the list takes everything above the bottom-docked buttons.
            var layout = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            layout.Children.Add(buttons);
            layout.Children.Add(packList);
            Content = layout;
        }

        /// <summary>
        /// This is null when nothing is selected, since both casts then fall through to null.
        /// </summary>
        public GamePack SelectedPack => (packList.SelectedItem as ListBoxItem)?.Tag as GamePack;
    }
}
