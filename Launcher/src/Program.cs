/*
 * Starts the launcher: enables DPI awareness, shows LauncherForm with an optional ISO path from
 * the first argument, and starts the game only after the form closes with its Tag set to "play".
 * Game.Play reports failure as a returned string, and any exception is shown in a message box
 * titled Game.Title.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Program
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Tries the context call first, falling back to SetProcessDPIAware if it returns false or its
    /// entry point or DLL is missing.
    /// </summary>
    private static void EnableDpiAwareness()
    {
        try
        {
            if (SetProcessDpiAwarenessContext(new IntPtr(-4)))
                return;
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }

        try
        {
            SetProcessDPIAware();
        }
        catch (EntryPointNotFoundException)
        {
        }
        catch (DllNotFoundException)
        {
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        EnableDpiAwareness();
        Application.EnableVisualStyles();
        try
        {
            string initialIso = args.Length != 0 && Game.IsIso(args[0]) ? args[0] : null;
            using (LauncherForm form = new LauncherForm(initialIso))
            {
                Application.Run(form);
                // Any other Tag exits without launching.
                if (form.Tag as string != "play")
                    return;
            }

            string error = Game.Play();
            if (error != null)
                MessageBox.Show(error, Game.Title);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Game.Title);
        }
    }
}
