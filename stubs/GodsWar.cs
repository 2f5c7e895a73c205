// Stand-in for the game client (GodsWar.exe), which cannot be had here. It runs as a process
// named GodsWar, so that a launcher's check for a running game sees it, logs how it was started
// to GodsWar.log in its working folder, and shows a small window until that is closed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

static class GodsWar
{
    [DllImport("libc")] static extern int readlink(string path, byte[] buffer, int size);
    [DllImport("libc")] static extern int chmod(string path, int mode);
    [DllImport("libc")] static extern int execv(string path, string[] argv);

    [STAThread]
    static void Main(string[] args)
    {
        // Mono names another process after its executable file (/proc/<pid>/exe), which is the
        // Mono runtime, so the stand-in starts itself again under a copy of the runtime named GodsWar.
        var link = new byte[4096];
        string runtime = Path.Combine(Path.GetTempPath(), "godswar-stand-in", "GodsWar");
        if (Path.GetFileName(Encoding.UTF8.GetString(link, 0, Math.Max(0, readlink("/proc/self/exe", link, link.Length)))) != "GodsWar")
        {
            if (!File.Exists(runtime))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(runtime));
                string copy = runtime + "." + Environment.TickCount + ".tmp";
                File.Copy("/proc/self/exe", copy);
                chmod(copy, Convert.ToInt32("755", 8));
                try { File.Move(copy, runtime); } catch (IOException) { File.Delete(copy); }
            }
            execv(runtime, new[] { runtime, Assembly.GetExecutingAssembly().Location }.Concat(args).Concat(new string[] { null }).ToArray());
        }
        File.AppendAllText("GodsWar.log", DateTime.Now.ToString("s") + " started in " + Environment.CurrentDirectory + " with [" + string.Join(" ", args) + "]\n");
        Application.Run(new Form { Text = "GodsWar (stand-in)", ClientSize = new System.Drawing.Size(320, 120) });
    }
}
