// Replacement for the maker's UI library (Albeno.Common.Ui.Views): a busy message over the main window.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Albeno.Common.Ui.Views
{
    /// <summary>
    /// Until disposed, shows its title over the main window, whose content is disabled meanwhile, with a Cancel button
    /// when a cancel action was given.
    /// </summary>
    public sealed class CancellableBusyIndicator : IDisposable
    {
        private static int _openCount;
        private readonly TextBlock _title = new TextBlock { Margin = new Thickness(8) };
        private readonly Popup _popup;

        private CancellableBusyIndicator(Action cancel)
        {
            var panel = new StackPanel { Children = { _title } };
            if (cancel != null)
            {
                var button = new Button { Content = "Cancel", Margin = new Thickness(8) };
                button.Click += (s, e) => cancel();
                panel.Children.Add(button);
            }
            var window = Application.Current.MainWindow;
            _popup = new Popup
            {
                Child = new Border { Background = SystemColors.ControlBrush, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = panel },
                PlacementTarget = window,
                Placement = PlacementMode.Center,
                IsOpen = true
            };
            if (_openCount++ == 0 && window?.Content is UIElement content) content.IsEnabled = false;
        }

        public string Title
        {
            get => _title.Text;
            set => _title.Text = value;
        }

        public static CancellableBusyIndicator Show(Action cancel = null) => new CancellableBusyIndicator(cancel);

        public void Dispose()
        {
            _popup.IsOpen = false;
            if (--_openCount == 0 && Application.Current.MainWindow?.Content is UIElement content) content.IsEnabled = true;
        }
    }
}
