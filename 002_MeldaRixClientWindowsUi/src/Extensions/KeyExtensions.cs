/*
 * Key tests for keyboard handlers; every test except IsEnter reads the live Keyboard.Modifiers
 * state at call time, not anything stored with the key.
 */
using System.Linq;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class KeyExtensions
    {
        /// <summary>
        /// Returns true if this key is either the enter key, or the numpad enter key.
        /// </summary>
        public static bool IsEnter(this Key key) => 
            key == Key.Enter
            || key == Key.Return;

        public static bool HasModifiers(this Key key) => 
            Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) 
            || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            || Keyboard.Modifiers.HasFlag(ModifierKeys.Windows);

        /// <summary>
        /// An empty modifiers array yields false.
        /// </summary>
        public static bool HasAnyModifiers(this Key key, params ModifierKeys[] modifiers) => 
            modifiers.Any(i => Keyboard.Modifiers.HasFlag(i));

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so F5 or BrowserRefresh counts unless Alt or Windows
        /// is held (Ctrl+F5 still counts), and R counts only when Control is the sole modifier, so
        /// Ctrl+Shift+R does not.
        /// </summary>
        public static bool IsRefresh(this Key key) => 
            (key == Key.BrowserRefresh
            || key == Key.F5)
            && !key.HasAnyModifiers(ModifierKeys.Alt, ModifierKeys.Windows)
            || Keyboard.Modifiers == ModifierKeys.Control && key == Key.R;
    }
}
