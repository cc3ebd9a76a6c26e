/*
 * Wraps a live TrayAppContext for the job tests, reaching its private fields, handlers and WndProc
 * by reflection so a test can act as the timer, the user and the system. Each test creates one in
 * a using block. Dispose exits and then disposes the app, taking its windows and tray icon with
 * it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Companions.Tests
{
    /// <summary>
    /// A TrayAppContext as Program.Main builds it, driven as Windows would drive it: its timer's
    /// Tick, menu and panel items, the windows' mouse handlers and WM_HOTKEY.
    /// </summary>
    sealed class Desktop : IDisposable
    {
        /// <summary>
        /// Private members are reached as well. A misspelled name makes Get fail with a
        /// NullReferenceException, since GetField returns null when nothing matches.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Opens another program's window on the stand-in's desktop, behind those already open.</summary>
        [DllImport("libwin32.so")]
        internal static extern bool OpenWindow(IntPtr hwnd, int left, int top, int right, int bottom, uint pid, bool hidden, bool minimised, bool cloaked);

        internal readonly TrayAppContext App = new TrayAppContext();

        internal static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }

        internal static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().GetMethod(name, Any).Invoke(target, arguments);
        }

        internal CompanionWindow[] Pets { get { return Get<CompanionWindow[]>(App, "Pets"); } }
        internal ControlPanelForm Panel { get { return Get<ControlPanelForm>(App, "ControlPanel"); } }
        internal NotifyIcon Tray { get { return Get<NotifyIcon>(App, "Tray"); } }
        internal CompanionOverlay Overlay { get { return Get<CompanionOverlay>(App, "Overlay"); } }
        internal CutsceneDirector Planner { get { return Overlay.planner; } }
        internal Rectangle Area { get { return App.GetActiveScreenBounds(); } }

        /// <summary>Runs the timer for this many seconds of 0.05 s ticks, rescanning the windows on each.</summary>
        internal void Run(double seconds)
        {
            // Math.Round sets the tick count: 2.5 s gives 50 ticks and 0.15 s gives 3.
            for (int i = 0; i < (int)Math.Round(seconds / 0.05); i++)
            {
                // Clearing Last and NextScan before every Tick makes each call run as a full tick
                // with a window scan due, whatever the wall clock shows.
                typeof(TrayAppContext).GetField("Last", Any).SetValue(App, double.NegativeInfinity);
                typeof(TrayAppContext).GetField("NextScan", Any).SetValue(App, 0d);
                Call(App, "Tick", App, EventArgs.Empty);
            }
        }

        internal static void Click(ContextMenuStrip menu, string text) { menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick(); }
        internal void TrayClick(string text) { Click(Tray.ContextMenuStrip, text); }
        internal T Control<T>(Func<T, bool> which) where T : Control { return Panel.Controls.OfType<T>().Single(which); }
        internal void Button(string text) { Control<Button>(b => b.Text == text).PerformClick(); }
        internal ComboBox Combo(string item) { return Control<ComboBox>(c => c.Items.Contains(item)); }
        /// <summary>
        /// Sends 0x0312 with the hotkey id as wParam straight into the panel's WndProc, as the
        /// system does when a registered hotkey is pressed.
        /// </summary>
        internal void Hotkey(int id) { Call(Panel, "WndProc", Message.Create(Panel.Handle, 0x0312, (IntPtr)id, IntPtr.Zero)); }

        internal static void Mouse(CompanionWindow pet, string handler, int clicks = 1)
        {
            // Always the left button at client point 10, 10; the drag test relies on this for the
            // grab offset.
            Call(pet, "On" + handler, new MouseEventArgs(MouseButtons.Left, clicks, 10, 10, 0));
        }

        public void Dispose() { App.Exit(); App.Dispose(); }
    }
}
