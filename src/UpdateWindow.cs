/*
 * Builds borderless WPF dialogs for the update flow from one private constructor: a centered card
 * with a logo, heading, description, hidden progress bar and a row of buttons. Confirm shows a
 * modal choice that reports the update size and returns true only for the primary button, and
 * ShowError shows a modal acknowledgement. ShowProgress opens a non-modal maximized window that
 * SetProgress updates and only Finish can close. The closeAllowed flag links these: the Closing
 * handler cancels every close attempt while it is false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DradeVel.Windows;

/// <summary>Branded dialogs shown before installation and while it restarts the app.</summary>
sealed class UpdateWindow : Window
{
    readonly TextBlock description;
    readonly ProgressBar bar;
    /// <summary>
    /// False only for the fullscreen progress window; the Closing handler reads it on every close
    /// attempt.
    /// </summary>
    bool closeAllowed;
    /// <summary>
    /// Buttons from AddButton go here in call order, so the first added is leftmost.
    /// </summary>
    StackPanel Actions { get; } = new()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Margin = new(0, 16, 0, 0)
    };

    UpdateWindow(
        System.Windows.Window? owner,
        string heading,
        string text,
        bool fullscreen
    )
    {
        if (owner is not null)
        {
            Owner = owner;
        }
        Title = "Обновление DradeVel";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Width = 540;
        Height = 350;
        if (fullscreen)
        {
            WindowState = WindowState.Maximized;
        }
        // WPF requires AllowsTransparency to be set before the window is shown and together with
        // WindowStyle None; only the card dialog gets a transparent background, while the
        // fullscreen one is opaque.
        AllowsTransparency = !fullscreen;
        Background = fullscreen
            ? new SolidColorBrush(Color.FromRgb(9, 13, 21))
            : Brushes.Transparent;
        closeAllowed = !fullscreen;
        // Blocks Alt+F4 and Close calls on the progress window until Finish sets the flag.
        Closing += (_, e) => e.Cancel = !closeAllowed;
        var stack = new StackPanel
        {
            Children =
            {
                new Image
                {
                    Width = 74,
                    Height = 74,
                    Margin = new(0, 0, 0, 12),
                    Source = new BitmapImage(
                        new Uri("pack://application:,,,/Brand.png")
                    )
                },
                new TextBlock
                {
                    Text = heading,
                    FontSize = 27,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center,
                    Foreground = Brushes.WhiteSmoke
                },
                (description = new TextBlock
                {
                    Text = text,
                    FontSize = 15,
                    Foreground = new SolidColorBrush(Color.FromRgb(178, 196, 219)),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new(0, 10, 0, 0)
                }),
                (bar = new ProgressBar
                {
                    Height = 8,
                    Maximum = 100,
                    Visibility = Visibility.Collapsed,
                    Margin = new(0, 22, 0, 0)
                }),
                Actions
            }
        };
        Content = new Border
        {
            Width = 490,
            CornerRadius = new(18),
            Padding = new(28),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Effect = fullscreen ? null : new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 28,
                ShadowDepth = 4,
                Opacity = .57
            },
            Background = new LinearGradientBrush(
                Color.FromRgb(34, 50, 75),
                Color.FromRgb(18, 25, 37),
                125
            ),
            BorderBrush = new SolidColorBrush(Color.FromRgb(63, 82, 110)),
            BorderThickness = new(1),
            Child = stack
        };
    }

    /// <summary>
    /// Primary buttons get accent colors; every button simply runs its action on click.
    /// </summary>
    Button AddButton(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 132,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
        };
        if (primary)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(47, 82, 126));
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(112, 157, 211));
        }
        button.Click += (_, _) => action();
        Actions.Children.Add(button);
        return button;
    }

    internal static bool Confirm(System.Windows.Window owner, WindowsUpdate.Release release)
    {
        // Bytes to megabytes with at most one decimal in the current culture: 1572864 bytes shows
        // as 1.5 or 1,5.
        var size = (release.Size / 1024d / 1024).ToString("0.#", CultureInfo.CurrentCulture);
        var text = $"Размер обновления — {size} МБ. После установки DradeVel перезапустится.";
        // The date label is prepended on its own line only when it is not empty.
        if (release.DateLabel.Length > 0)
        {
            text = release.DateLabel + "\n" + text;
        }
        var dialog = new UpdateWindow(owner, "Доступна версия " + release.Version, text, false);
        // Setting DialogResult closes the modal dialog; IsCancel makes Esc choose this button, and
        // initial focus goes to it rather than the primary one.
        var cancel = dialog.AddButton("Позже", () => dialog.DialogResult = false);
        cancel.IsCancel = true;
        dialog.AddButton("Обновить", () => dialog.DialogResult = true, primary: true);
        dialog.Loaded += (_, _) => cancel.Focus();
        // Closing the dialog any other way leaves the result not true, so the method returns
        // false.
        return dialog.ShowDialog() == true;
    }

    internal static UpdateWindow ShowProgress(
        System.Windows.Window owner,
        string text,
        Action? cancel = null,
        Action? shown = null
    )
    {
        // Fullscreen mode makes this window maximized and uncloseable until Finish.
        var dialog = new UpdateWindow(owner, "Обновление DradeVel", text, true);
        if (cancel is not null)
        {
            dialog.AddButton("Отмена", cancel);
        }
        if (shown is not null)
        {
            // ContentRendered fires after the first render, so the callback runs once the window
            // is actually on screen.
            dialog.ContentRendered += (_, _) => shown();
        }
        // Starts with an indeterminate bar and hides the action row when no cancel button was
        // added.
        dialog.SetProgress(text);
        // Show returns immediately, so the caller owns the window and must later call Finish.
        dialog.Show();
        dialog.Activate();
        return dialog;
    }

    internal void SetProgress(string text, int? percent = null)
    {
        // Percent 42 with text "X" shows "X · 42%"; without a percent the text stands alone.
        description.Text = percent is { } value ? $"{text} · {value}%" : text;
        bar.Visibility = Visibility.Visible;
        bar.IsIndeterminate = percent is null;
        if (percent is { } percentValue)
        {
            bar.Value = percentValue;
        }
        // Once collapsed, the action row is never shown again by this method.
        if (percent is null && Actions.Children.Count == 0)
        {
            Actions.Visibility = Visibility.Collapsed;
        }
    }

    internal void Finish()
    {
        // The flag must be set before Close, or the Closing handler would cancel it.
        closeAllowed = true;
        Close();
    }

    internal static void ShowError(System.Windows.Window owner, string text)
    {
        var dialog = new UpdateWindow(owner, "Обновление не установилось", text, false);
        // Finish closes this modal dialog; IsCancel lets Esc close it as well.
        var close = dialog.AddButton("Понятно", dialog.Finish, primary: true);
        close.IsCancel = true;
        dialog.Loaded += (_, _) => Keyboard.Focus(close);
        dialog.ShowDialog();
    }
}
