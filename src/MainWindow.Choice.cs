/*
 * Adds a nested record pairing an identifier with display text.
 */
using System.Windows;

namespace DradeVel.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// ToString yields Label, so text formatting shows Label, not Id.
    /// </summary>
    private sealed record Choice(string Id, string Label) { public override string ToString() => Label; }
}
