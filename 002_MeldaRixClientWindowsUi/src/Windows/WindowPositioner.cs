/*
 * Restores a window's saved geometry, or places it relative to an anchor window, and saves
 * geometry for each window type. Reposition first tries the record from LoadWindowInfo, which
 * checks an in-memory cache and then a ".cfg" settings file named after the window type. If there
 * is no usable record it falls back to RelativePlacement. StorePosition writes the same file and
 * overwrites the cache entry, so later loads skip the disk. Screen working areas come from Windows
 * Forms in device pixels and are divided by DpiScaleFactor to match WPF units. Records are keyed
 * by Type, so every instance of one window class shares a record.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public static class WindowPositioner
    {
        /// <summary>
        /// Holds one record per window type. LoadWindowInfo fills it, including a NoPositionSaved
        /// marker when no file exists, so a missing file is not read again. StorePosition
        /// overwrites entries.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, WindowPositioner.WindowInfo> Windows = new ConcurrentDictionary<Type, WindowPositioner.WindowInfo>();
        /// <summary>
        /// Stays null until DpiScaleFactor is first read. After that the cached value is returned
        /// unchanged.
        /// </summary>
        private static Point? dpi;

        /// <summary>
        /// The saved bounds are applied only when the window opts in and a record exists. Otherwise
        /// the window is placed relative to mainWindow, or to the saved main-window record when
        /// mainWindow is null.
        /// </summary>
        public static void Reposition(BaseWindow window, BaseWindow mainWindow = null)
        {
            if (window.RememberWindowPosition)
            {
                WindowPositioner.WindowInfo windowInfo = WindowPositioner.LoadWindowInfo(window.GetType());
                if (!windowInfo.NoPositionSaved)
                {
                    window.Left = windowInfo.Area.X;
                    window.Top = windowInfo.Area.Y;
                    window.Width = windowInfo.Area.Width;
                    window.Height = windowInfo.Area.Height;
                    // A saved Minimized state is not reapplied, so the window keeps its current
                    // state but takes the saved bounds. Both branches return, so relative
                    // placement never runs after saved bounds are applied.
                    if (windowInfo.WindowState != WindowState.Minimized)
                    {
                        {
                            window.WindowState = windowInfo.WindowState;
                            return;
                        }
                    }
                    else
                        return;
                }
            }
            WindowPositioner.RelativePlacement(window, mainWindow);
        }

        /// <summary>
        /// The anchor is the target's live bounds, or the cached or saved record of MainWindowType
        /// when no target is given.
        /// </summary>
        public static void RelativePlacement(BaseWindow window, BaseWindow target = null)
        {
            WindowPositioner.WindowInfo mainWindowInfo = WindowPositioner.LoadWindowInfo(WindowPositioner.MainWindowType);
            WindowPositioner.WindowInfo currentInfo;
            if (target == null)
                currentInfo = mainWindowInfo;
            else
                currentInfo = new WindowPositioner.WindowInfo(WindowState.Normal, target.Left, target.Top, (double)target.Width, (double)target.Height);
            // With no anchor geometry, or in Center mode, the window is shrunk to fit and centred
            // on a screen's working area. Example: a working area of 0,0,1920,1040 and an 800x600
            // window give Left 560 and Top 220.
            if (currentInfo.NoPositionSaved || window.PlacementMode == WindowPlacementMode.Center)
            {
                Rect currentWorkingArea = WindowPositioner.GetCurrentWorkingArea(currentInfo, false);
                window.Width = Math.Min(currentWorkingArea.Width, window.Width);
                window.Height = Math.Min(currentWorkingArea.Height, window.Height);
                window.Left = currentWorkingArea.X + (currentWorkingArea.Width - window.Width) / 2.0;
                window.Top = currentWorkingArea.Y + (currentWorkingArea.Height - window.Height) / 2.0;
            }
            else
            {
                bool cascade = false;
                switch (window.PlacementMode)
                {
                    case WindowPlacementMode.Right:
                    case WindowPlacementMode.RightNoCascade:
                        // Opens 20 units to the right of the anchor, top-aligned. Example: an
                        // anchor at Left 100 with Width 800 gives Left 920. The rectangle is then
                        // pulled into the working area of the screen it overlaps most.
                        Rect besideAnchor = new Rect(currentInfo.Area.Left + currentInfo.Area.Width + 20.0, currentInfo.Area.Top, window.Width, window.Height);
                        besideAnchor = WindowPositioner.RestrictToWindowSize(besideAnchor, WindowPositioner.GetCurrentWorkingArea(new WindowPositioner.WindowInfo(besideAnchor), false));
                        window.Left = besideAnchor.Left;
                        window.Top = besideAnchor.Top;
                        window.Width = besideAnchor.Width;
                        window.Height = besideAnchor.Height;
                        cascade = window.PlacementMode == WindowPlacementMode.Right;
                        break;
                    case WindowPlacementMode.RightOverlap:
                        // The new window's right edge lands 70 units past the anchor's right edge,
                        // 40 units lower. Example: anchor Left 100, Width 800, window Width 400
                        // gives Left 570.
                        Rect overlappingAnchor = new Rect(currentInfo.Area.Left + currentInfo.Area.Width - window.Width + 70.0, currentInfo.Area.Top + 40.0, window.Width, window.Height);
                        overlappingAnchor = WindowPositioner.RestrictToWindowSize(overlappingAnchor, WindowPositioner.GetCurrentWorkingArea(new WindowPositioner.WindowInfo(overlappingAnchor), false));
                        window.Left = overlappingAnchor.Left;
                        window.Top = overlappingAnchor.Top;
                        window.Width = overlappingAnchor.Width;
                        window.Height = overlappingAnchor.Height;
                        cascade = true;
                        break;
                    // Shrinks to the anchor's size and centres on it. No screen clamping and no
                    // cascading happen in this branch.
                    case WindowPlacementMode.CenterOfParent:
                        window.Width = Math.Min(currentInfo.Area.Width, window.Width);
                        window.Height = Math.Min(currentInfo.Area.Height, window.Height);
                        window.Left = currentInfo.Area.X + (currentInfo.Area.Width - window.Width) / 2.0;
                        window.Top = currentInfo.Area.Y + (currentInfo.Area.Height - window.Height) / 2.0;
                        break;
                }
                // Only Right and RightOverlap set cascade. RightNoCascade, CenterOfParent and any
                // other mode stop here.
                if (!cascade)
                    return;
                // Shifts the window 30 units while any other open window has a Left within 10
                // units of it. Because the counter is incremented only when a match exists, there
                // are at most 4 shifts (120 units). Top is then adjusted independently by the same
                // rule.
                int leftShifts = 0;
                List<BaseWindow> list = WindowManager.GetAllWindows().Where<BaseWindow>(i => i != window).ToList<BaseWindow>();
                while (list.Any<BaseWindow>(i => WindowPositioner.IsApproximately(i.Left, window.Left, 10.0)) && leftShifts++ < 4)
                    window.Left += 30.0;
                int topShifts = 0;
                for (; list.Any<BaseWindow>(i => WindowPositioner.IsApproximately(i.Top, window.Top, 10.0)) && topShifts++ < 4; window.Top += 30.0)
                    ;
            }
        }

        /// <summary>
        /// The state comes from the caller, not from window.WindowState. The cache entry is
        /// replaced with the unclamped bounds, so the next LoadWindowInfo for this type uses them
        /// without reading the file or clamping.
        /// </summary>
        public static void StorePosition(BaseWindow window, WindowState state)
        {
            IFileSystem fileSystem = Ioc.ServiceLocator.GetInstance<IFileSystem>();
            ILogger logger = Ioc.ServiceLocator.GetInstance<ILogger>();
            (new SettingsProvider(window.GetType().Name + ".cfg", fileSystem, new Lazy<ILogger>(() => logger))
            {
                ["TopPosition"] = window.Top,
                ["LeftPosition"] = window.Left,
                ["WindowWidth"] = window.Width,
                ["WindowHeight"] = window.Height,
                ["WindowState"] = (int) state
            }).Save();
            WindowPositioner.Windows[window.GetType()] = new WindowPositioner.WindowInfo(state, window.Left, window.Top, (double)window.Width, (double)window.Height);
        }

        /// <summary>
        /// Returns the cached record if present. Otherwise it reads the file, where the
        /// "WindowState" key alone decides whether a saved record exists. The other four reads are
        /// not checked.
        /// </summary>
        private static WindowPositioner.WindowInfo LoadWindowInfo(Type windowType)
        {
            WindowPositioner.WindowInfo windowInfo;
            WindowPositioner.Windows.TryGetValue(windowType, out windowInfo);
            if (windowInfo != null)
                return windowInfo;
            IFileSystem fileSystem = Ioc.ServiceLocator.GetInstance<IFileSystem>();
            ILogger logger = Ioc.ServiceLocator.GetInstance<ILogger>();
            SettingsProvider settingsProvider = new SettingsProvider(windowType.Name + ".cfg", fileSystem, new Lazy<ILogger>(() => logger));
            WindowState state;
            if (settingsProvider.TryGetValue<WindowState>("WindowState", out state))
            {
                double top;
                settingsProvider.TryGetValue<double>("TopPosition", out top);
                double left;
                settingsProvider.TryGetValue<double>("LeftPosition", out left);
                double width;
                settingsProvider.TryGetValue<double>("WindowWidth", out width);
                double height;
                settingsProvider.TryGetValue<double>("WindowHeight", out height);
                windowInfo = new WindowPositioner.WindowInfo(state, left, top, width, height);
                // Clamps the loaded area to the bounding rectangle of all monitors, so a position
                // beyond the current desktop is pulled back inside it.
                windowInfo.Area = WindowPositioner.RestrictToWindowSize(windowInfo.Area, WindowPositioner.GetCurrentWorkingArea(windowInfo, true));
            }
            else
                windowInfo = new WindowPositioner.WindowInfo(true);
            // Even the NoPositionSaved marker is cached, so the disk is not read again for this
            // type until StorePosition replaces it.
            WindowPositioner.Windows[windowType] = windowInfo;
            return windowInfo;
        }

        /// <summary>
        /// Clamps both sizes to the working area, then clamps the right or bottom edge into the
        /// area and recomputes the origin, never letting it go above or left of the area. Example:
        /// area 0 to 1920, X 1800, Width 400 gives right edge 2200, clamped to 1920, so X becomes
        /// 1520. X -100 with Width 400 gives X 0.
        /// </summary>
        private static Rect RestrictToWindowSize(Rect rect, Rect workingArea)
        {
            rect.Width = WindowPositioner.Clamp(0.0, rect.Width, workingArea.Width);
            rect.Height = WindowPositioner.Clamp(0.0, rect.Height, workingArea.Height);
            rect.X = Math.Max(workingArea.X, WindowPositioner.Clamp(workingArea.X, rect.Right, workingArea.Right) - rect.Width);
            rect.Y = Math.Max(workingArea.Y, WindowPositioner.Clamp(workingArea.Y, rect.Bottom, workingArea.Bottom) - rect.Height);
            return rect;
        }

        /// <summary>
        /// If max is below min, the two bounds swap roles, so the result still lies between them.
        /// Example: Clamp(10, 5, 2) returns 5.
        /// </summary>
        private static double Clamp(double min, double value, double max)
        {
            if (max < min)
                return Math.Min(Math.Max(max, value), min);
            return Math.Min(Math.Max(min, value), max);
        }

        /// <summary>
        /// With useAllMonitors, returns the virtual-screen bounds, which SystemParameters already
        /// gives in WPF units. Otherwise it returns one screen's working area converted from
        /// pixels. That screen is the one holding point (0,0) when nothing is saved, or else the
        /// one that best overlaps the info's area.
        /// </summary>
        private static Rect GetCurrentWorkingArea(WindowPositioner.WindowInfo currentInfo, bool useAllMonitors = false)
        {
            if (useAllMonitors)
                return new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            System.Drawing.Rectangle workingArea = (currentInfo.NoPositionSaved ? System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(0, 0)) : WindowPositioner.GetBestScreenForRectangle(currentInfo.Area)).WorkingArea;
            return new Rect(workingArea.Left / WindowPositioner.DpiScaleFactor.X, workingArea.Top / WindowPositioner.DpiScaleFactor.Y, workingArea.Width / WindowPositioner.DpiScaleFactor.X, workingArea.Height / WindowPositioner.DpiScaleFactor.Y);
        }

        /// <summary>
        /// Picks the screen whose DPI-scaled working area overlaps rect the most. On a tie the
        /// earlier index wins, and when nothing overlaps it returns AllScreens[0].
        /// </summary>
        private static System.Windows.Forms.Screen GetBestScreenForRectangle(Rect rect)
        {
            int bestIndex = 0;
            double bestArea = 0.0;
            for (int index = 0; index < System.Windows.Forms.Screen.AllScreens.Length; ++index)
            {
                System.Drawing.Rectangle workingArea = System.Windows.Forms.Screen.AllScreens[index].WorkingArea;
                Rect screenArea = new Rect(workingArea.X, workingArea.Y, workingArea.Width, workingArea.Height);
                screenArea.X = screenArea.X / WindowPositioner.DpiScaleFactor.X;
                screenArea.Y = screenArea.Y / WindowPositioner.DpiScaleFactor.Y;
                screenArea.Width = screenArea.Width / WindowPositioner.DpiScaleFactor.X;
                screenArea.Height = screenArea.Height / WindowPositioner.DpiScaleFactor.Y;
                Rect overlap = System.Windows.Rect.Intersect(screenArea, rect);
                if (!overlap.IsEmpty)
                {
                    double area = overlap.Width * overlap.Height;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        bestIndex = index;
                    }
                }
            }
            return System.Windows.Forms.Screen.AllScreens[bestIndex];
        }

        private static bool IsApproximately(double value1, double value2, double precision)
        {
            return Math.Abs(value1 - value2) < precision;
        }

        /// <summary>
        /// Reads the non-public SystemParameters properties DpiX and Dpi by reflection and divides
        /// each by 96. Example: 144 gives 1.5. Dpi supplies the Y factor. If either property is not
        /// found, the factor is 1,1.
        /// </summary>
        public static Point DpiScaleFactor
        {
            get
            {
                if (WindowPositioner.dpi.HasValue)
                    return WindowPositioner.dpi.GetValueOrDefault();
                PropertyInfo dpiXProperty = typeof(SystemParameters).GetProperty("DpiX", BindingFlags.Static | BindingFlags.NonPublic);
                PropertyInfo dpiProperty = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.Static | BindingFlags.NonPublic);
                if (dpiXProperty == null || dpiProperty == null)
                {
                    WindowPositioner.dpi = new Point(1.0, 1.0);
                    return WindowPositioner.dpi.GetValueOrDefault();
                }
                WindowPositioner.dpi = new Point((int)dpiXProperty.GetValue(null, null) / 96.0, (int)dpiProperty.GetValue(null, null) / 96.0);
                return WindowPositioner.dpi.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Gives the cache and file key for the anchor record used by RelativePlacement when it has
        /// no target.
        /// </summary>
        public static Type MainWindowType { get; set; } = typeof(BaseWindow);

        /// <summary>
        /// A mutable geometry record. One constructor builds a full saved record. The Rect
        /// constructor builds an area-only record, used just to look up a working area. The bool
        /// constructor builds a marker whose Area stays the default zero rect.
        /// </summary>
        private class WindowInfo
        {
            public WindowInfo(WindowState state, double x, double y, double width, double height)
            {
                this.WindowState = state;
                this.Area = new Rect(x, y, width, height);
            }

            public WindowInfo(Rect rect)
            {
                this.Area = rect;
            }

            public WindowInfo(bool noPositionSaved)
            {
                this.NoPositionSaved = noPositionSaved;
            }

            public Rect Area { get; set; }

            public WindowState WindowState { get; set; }

            public bool NoPositionSaved { get; set; }
        }
    }
}
