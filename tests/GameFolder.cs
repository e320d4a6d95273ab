using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test shares one game folder, the test output folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Moves the game folder's data aside for one test and puts it back afterwards, so each test
// starts clean and leaves the folder as it found it.
sealed class GameFolder : IDisposable
{
    static readonly string[] Data = { "private", "jukebox", "build", "VERSION" };
    public readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    readonly string aside = Path.Combine(Path.GetTempPath(), "game-folder-" + Guid.NewGuid().ToString("N"));

    public GameFolder()
    {
        Directory.CreateDirectory(aside);
        foreach (string name in Data) Move(Path.Combine(Root, name), Path.Combine(aside, name));
    }

    public string Path_(params string[] parts) { return Path.Combine(Root, Path.Combine(parts)); }

    public string Write(string relative, string text)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        foreach (string name in Data)
        {
            string path = Path.Combine(Root, name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            Move(Path.Combine(aside, name), path);
        }
        Directory.Delete(aside, true);
    }

    static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else if (File.Exists(from)) File.Move(from, to);
    }
}

// Private members, for the jobs that have no public door, and the forms' own loop.
static class Reach
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        try { return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object target, string name)
    {
        Type type = target as Type ?? target.GetType();
        return (T)type.GetField(name, Any).GetValue(target is Type ? null : target);
    }

    // Runs the forms' timers and invokes until done says so.
    public static void Pump(Func<bool> done)
    {
        DateTime until = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    // Gives the answer to the message box that the next call opens, from the box's own loop.
    public static void Answer(Form owner, DialogResult answer)
    {
        new Thread(() =>
        {
            for (int i = 0; i < 200 && !owner.IsDisposed; i++)
            {
                Thread.Sleep(50);
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Visible);
                if (box != null) { box.BeginInvoke(new Action(() => box.DialogResult = answer)); return; }
            }
        }) { IsBackground = true }.Start();
    }
}
