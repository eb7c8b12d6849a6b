/*
 * Starts the Windows host by passing this assembly, the Windows platform value, an entry type
 * name, a method name and the arguments to RunHost, and returns its exit code; if that throws, the
 * error is logged under local application data, shown in a message box, and 1 is returned.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Quadessa.Host.Win
{
    public static class Program
    {
        /// <summary>
        /// The single-threaded apartment lets the WPF MessageBox in the failure path run on this
        /// thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            KeepWindowsDesktopRuntimeBundled();

            try
            {
                // A null args array becomes an empty one, so RunHost never receives null.
                return PayloadRuntime.PayloadRuntimeHost.RunHost(
                    typeof(Program).Assembly,
                    PayloadRuntime.PayloadRuntimeHost.PlatformWindows,
                    "Desky.PayloadEntry",
                    "Run",
                    args ?? Array.Empty<string>());
            }
            catch (Exception ex)
            {
                // Each reporting step has its own try with an empty catch, so a failed log write
                // still lets the message box show, and neither step can stop the return of 1.
                try
                {
                    var root = Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                        "Desky");

                    Directory.CreateDirectory(root);

                    File.AppendAllText(
                        Path.Combine(root, "desky.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [HostFatal] {ex}{Environment.NewLine}");
                }
                catch
                {
                }

                try
                {
                    MessageBox.Show(
                        "Quadessa could not start its runtime payload:\n\n"
                        + ex.Message,
                        "Quadessa Startup Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                }

                return 1;
            }
        }

        /// <summary>
        /// NoInlining keeps this empty method a real call from Main rather than letting the JIT
        /// fold it away.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KeepWindowsDesktopRuntimeBundled()
        {
        }
    }
}
