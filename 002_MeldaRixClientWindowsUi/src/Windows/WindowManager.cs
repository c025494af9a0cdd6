using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Class that keeps track of all the windows.
    /// All the windows need to be maintained with this class and you can Get the Window out of this class.
    /// This class returns the new instance of the Windows during the first call and then always returns the existing instance of
    /// the window.
    /// </summary>
    public static class WindowManager
    {
        /// <summary>
        /// Stores all the application windows that are created for just one time.
        /// This dictionary holds all the window instance mapped with the respective Window type.
        /// This collection has windows that are unique across the app and only a single instance of each type can exist
        /// at any time. Ex: AccountWindow
        /// </summary>
        private static readonly ConcurrentDictionary<Type, BaseWindow> Windows =
            new ConcurrentDictionary<Type, BaseWindow>();

        /// <summary>
        /// Stores all the app windows that are not unique and hence can have multiple instances
        /// </summary>
        private static readonly HashSet<BaseWindow> OtherWindows = new HashSet<BaseWindow>();

        /// <summary>
        /// Convenience overload: single-instance window of type TWindow built by its parameterless
        /// constructor.
        /// </summary>
        public static TWindow Show<TWindow>(BaseWindow relativeWindow = null)
            where TWindow : BaseWindow, new() =>
            Show(() => new TWindow(), relativeWindow: relativeWindow);

        /// <summary>
        /// The factory receives the existing window, or null if none is registered, and may update
        /// or replace it; a new result is registered under the type key.
        /// </summary>
        public static void Show<TWindow>(Func<TWindow, TWindow> createOrUpdateFactory)
            where TWindow : BaseWindow
        {
            if (Windows.TryGetValue(GetKey(typeof(TWindow)), out var window))
            {
                var instance = createOrUpdateFactory(window as TWindow);
                var replaced = !ReferenceEquals(instance, window);
                if (replaced)
                {
                    Windows[GetKey(typeof(TWindow))] = instance;
                }
                ShowWindow((TWindow) instance, alreadyExists: !replaced);
            }
            else
            {
                var instance = createOrUpdateFactory(window as TWindow);
                // TryAdd does not overwrite, so if another window of this type was added meanwhile
                // the returned instance is shown but not tracked.
                Windows.TryAdd(GetKey(typeof(TWindow)), instance);
                ShowWindow(instance, alreadyExists: false);
            }
        }

        /// <summary>
        /// The generic method to create or show already opened window to the user
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="openNew">Used by individual dialogs to allow multiple instances of themselves</param>
        /// <param name="relativeWindow"></param>
        /// <typeparam name="TWindow"></typeparam>
        /// <returns></returns>
        public static TWindow Show<TWindow>(Func<TWindow> factory, bool openNew = false,
            BaseWindow relativeWindow = null)
            where TWindow : BaseWindow
        {
            var instance = Get(out bool alreadyExists, factory, openNew);

            ShowWindow(instance, alreadyExists, relativeWindow);

            return instance;
        }

        private static void ShowWindow<TWindow>(TWindow window, bool alreadyExists, BaseWindow relativeWindow = null)
            where TWindow : BaseWindow
        {
            // An existing window is only restored and brought forward; it is not repositioned.
            if (alreadyExists)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
            }
            else
            {
                // if no window specified position the window relative to the MainWindow
                if (relativeWindow is null)
                {
                    // The window registered under the BaseWindow key itself serves as the default
                    // anchor; if none is registered, relativeWindow stays null.
                    Windows.TryGetValue(typeof(BaseWindow), out relativeWindow);
                }

                WindowPositioner.Reposition(window, relativeWindow);

                window.Show();
            }
        }

        public static TWindow ShowDialog<TWindow>(Func<TWindow> factory, bool openNew = false,
            BaseWindow relativeWindow = null)
            where TWindow : BaseWindow
        {
            var instance = Get(out bool alreadyExists, factory, openNew);

            if (alreadyExists)
            {
                instance.Activate();
            }
            else
            {
                // if no window specified position the window relative to the MainWindow
                if (relativeWindow is null)
                {
                    Windows.TryGetValue(typeof(BaseWindow), out relativeWindow);
                }

                WindowPositioner.Reposition(instance, relativeWindow);

                // ShowDialog blocks until the dialog closes, so the returned instance is already
                // closed for new dialogs.
                instance.ShowDialog();
            }

            return instance;
        }

        public static TWindow Get<TWindow>()
            where TWindow : BaseWindow, new() =>
            Get<TWindow>(out _, () => new TWindow());

        public static BaseWindow GetExisting<TWindow>()
            where TWindow : BaseWindow
        {
            BaseWindow instance = null;
            Windows.TryGetValue(GetKey(typeof(TWindow)), out instance);
            return instance;
        }

        public static void Set<TWindow>(TWindow instance)
            where TWindow : BaseWindow
        {
            // Replaces any registered window of this type without closing the old one.
            Windows.AddOrUpdate(GetKey(typeof(TWindow)), instance, (type, reference) => instance);
        }

        public static void Remove(BaseWindow window)
        {
            // Removes the type key regardless of which instance is stored under it, so removing a
            // secondary window of a registered type also drops the registered one.
            Windows.TryRemove(GetKey(window.GetType()), out var temp);

            // OtherWindows is a plain HashSet with no locking, unlike the concurrent dictionary,
            // so access is expected from one thread.
            OtherWindows.Remove(window);

            if (CurrentWindow == window)
            {
                CurrentWindow = default;
            }
        }

        public static IPrimaryWindow CurrentWindow { get; set; }

        /// <summary>
        /// Single-instance windows come first, then the multi-instance ones, in set order.
        /// </summary>
        public static IEnumerable<BaseWindow> GetAllWindows() => Windows.Values.Concat(OtherWindows);

        public static IPrimaryWindow GetFocusedWindow()
        {
            return GetAllWindows()
                .OfType<IPrimaryWindow>()
                .FirstOrDefault(i => ((Window)i).IsActive);
        }

        private static TWindow Get<TWindow>(out bool alreadyExists, Func<TWindow> factory, bool openNew = false)
            where TWindow : BaseWindow
        {
            // if this is not a unique window to the app, we'll create another one
            if (openNew)
            {
                alreadyExists = false;
                var result = factory();
                OtherWindows.Add(result);
                return result;
            }

            BaseWindow instance = null;

            Windows.TryGetValue(GetKey(typeof(TWindow)), out instance);

            alreadyExists = true;

            if (instance is null)
            {
                alreadyExists = false;
                instance = factory();
                Windows.TryAdd(GetKey(typeof(TWindow)), instance);
            }

            // Throws InvalidCastException if a different window type was registered under this key
            // through Set.
            return (TWindow) instance;
        }

        [SuppressMessage("Roslynator", "RCS1175:Unused 'this' parameter.",
            Justification = "We'll there may be something needed per dialog eventually")]
        private static Type GetKey(Type type) => type;
    }
}
