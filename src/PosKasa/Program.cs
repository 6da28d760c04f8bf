/*
 * Installs and launches a point-of-sale till screen on Windows. When run from anywhere other than
 * the per-user install folder, Main copies the exe and an embedded PowerShell print agent there,
 * creates desktop, Start menu and startup shortcuts, starts the installed copy and exits. When run
 * from the install folder, EnsureAgent refreshes the agent script, probes the local agent on port
 * 9247 and restarts it if it is not current. Unless started with /agent, OpenKasa then launches
 * Edge in app mode with its own profile, and a background thread puts the exe's icon on that
 * profile's windows. StampPosIcon hands the icon and PID set to the StampWindow callback through
 * two static fields, which it sets before each EnumWindows call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;

class Program
{
    const uint WM_SETICON = 0x0080;
    const int SW_SHOWMAXIMIZED = 3;
    delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("shell32.dll", CharSet = CharSet.Auto)] static extern IntPtr ExtractIcon(IntPtr hInst, string file, int index);
    /// <summary>
    /// StampWindow receives a zero lParam, so these fields are its only input.
    /// </summary>
    static IntPtr stampIcon;
    static HashSet<int> stampPids;

    static string InstallDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POS Kasa");
    }

    static void Main(string[] args)
    {
        string installedExe = Path.Combine(InstallDir(), "PosKasa.exe");
        // Both paths are made absolute and compared case-insensitively, so launching the installed
        // exe through a relative or differently cased path still counts as installed.
        bool runningInstalled = String.Equals(Path.GetFullPath(Application.ExecutablePath),
                                              Path.GetFullPath(installedExe),
                                              StringComparison.OrdinalIgnoreCase);
        // Only the first argument is checked, with an exact case-sensitive match; the startup
        // shortcut passes exactly this text.
        bool agentOnly = args.Length > 0 && args[0] == "/agent";

        if (!runningInstalled)
        {
            Install(installedExe);                 // indir + kisayol + acilista baslat
            // The installed copy starts before the message box appears, so it sets up the agent
            // and opens the till while the message is still showing.
            Process.Start(new ProcessStartInfo { FileName = installedExe, UseShellExecute = true });
            MessageBox.Show("POS Kasa kuruldu.\nMasaüstündeki POS Kasa simgesinden aç.\nBilgisayar her açıldığında yazıcı kendiliğinden hazır olur.",
                "POS Kasa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        EnsureAgent();                             // yazici (yoksa/eskiyse baslat)
        if (agentOnly) return;                     // acilis girisi: Kasa ekranini acma
        OpenKasa();                                // masaustu simgesi: ayri Edge + logo
    }

    // Kurulum: exe + agent kopyala, kisayollar, agent oto-baslatma
    static void Install(string installedExe)
    {
        string dir = InstallDir();
        Directory.CreateDirectory(dir);
        // The overwrite flag lets a rerun from another location replace the installed exe.
        File.Copy(Application.ExecutablePath, installedExe, true);
        WriteAgent(dir);

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);

        MakeShortcut(Path.Combine(desktop, "POS Kasa.lnk"), installedExe, "", "POS Kasa");
        MakeShortcut(Path.Combine(programs, "POS Kasa.lnk"), installedExe, "", "POS Kasa");
        MakeShortcut(Path.Combine(startup, "POS Kasa Yazici.lnk"), installedExe, "/agent", "POS Kasa yazici");
    }

    /// <summary>
    /// The script is written with a UTF-8 byte order mark. If the "printagent" resource is not
    /// embedded, the stream is null and StreamReader throws.
    /// </summary>
    static void WriteAgent(string dir)
    {
        // print-agent.ps1 gomulu kaynak
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("printagent"))
        using (var r = new StreamReader(s))
            File.WriteAllText(Path.Combine(dir, "print-agent.ps1"), r.ReadToEnd(), new UTF8Encoding(true));
    }

    static void MakeShortcut(string lnk, string exe, string arguments, string description)
    {
        // Uses the WScript.Shell COM object through late binding, so each property is set by name
        // and Save writes the .lnk file.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
        st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { arguments });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { InstallDir() });
        st.InvokeMember("WindowStyle", BindingFlags.SetProperty, null, sc, new object[] { 7 });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
        // Index 0 is the same exe icon that StampPosIcon extracts.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    // Yaziciyi canli tut
    static void EnsureAgent()
    {
        string dir = InstallDir();          // diskteki guncel agent dosyasi
        Directory.CreateDirectory(dir);
        // The script on disk is rewritten on every launch, even when the running agent turns out
        // to be current.
        WriteAgent(dir);

        // Only a response containing the exact text "v":6 counts as current. When nothing answers,
        // AgentBody returns "", so the check fails and the agent is started.
        if (AgentBody().IndexOf("\"v\":6", StringComparison.Ordinal) >= 0) return;  // guncel

        // portta eski surum varsa once onu durdur
        if (PortOpen())
            StopOldAgent();
        // Waits up to 15 × 200 ms = 3 s for the port to close and stops early once it does. Each
        // PortOpen call can add up to 400 ms. If the port stays open, the new agent is started
        // anyway.
        for (int w = 0; w < 15 && PortOpen(); w++) Thread.Sleep(200);

        string script = Path.Combine(dir, "print-agent.ps1");
        // The script path is quoted because the install folder name contains a space.
        string args = "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + script + "\"";
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = args,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    // agent JSON govdesi; cevap yoksa bos
    static string AgentBody()
    {
        try
        {
            // A refused connection, a timeout or an HTTP error all produce "" instead of an
            // exception.
            using (var wc = new WebClient())
                return wc.DownloadString("http://127.0.0.1:9247/");
        }
        catch { return ""; }
    }

    // Eski yazici surecini (CommandLine'inda print-agent.ps1 olan powershell'ler) durdur
    static void StopOldAgent()
    {
        try
        {
            // Only powershell.exe processes whose command line mentions print-agent.ps1 are
            // killed. A failure to kill one process, or of the whole WMI query, is swallowed.
            using (var q = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'powershell.exe'"))
            {
                foreach (ManagementObject p in q.Get())
                {
                    // A missing command line becomes an empty string, so that process is skipped.
                    string cl = Convert.ToString(p["CommandLine"]) ?? "";
                    if (cl.IndexOf("print-agent.ps1", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    int pid = Convert.ToInt32(p["ProcessId"]);
                    try { Process.GetProcessById(pid).Kill(); } catch { }
                }
            }
        }
        catch { }
    }

    // Kasa ekranini Edge --app ile ac (ayri Edge, sekme cubugu yok)
    static void OpenKasa()
    {
        string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                   @"Microsoft\Edge\Application\msedge.exe");
        // kasa ekranina ozel user-data-dir
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "PosKasaEdge");
        // The separate user-data-dir keeps this Edge instance apart from the user's normal
        // browser. It also puts "PosKasaEdge" into every process command line, which is how
        // KasaEdgePids finds it.
        string args = "--kiosk-printing --no-first-run --start-maximized" +
                      " --user-data-dir=\"" + profile + "\" --app=https://kasa.isletme.example/";
        Process.Start(new ProcessStartInfo { FileName = edge, Arguments = args, UseShellExecute = true });

        // Pencere acilinca logoyu arka planda bas (acilisi bekletmez).
        new Thread(StampPosIcon).Start();
    }

    // Masaustu simgesiyle acilan Edge pencereleri POS logosunu alsin: exe'nin ilk
    // ikonu WM_SETICON ile verilir. Edge penceresi gecikebildigi icin 500 ms
    // aralikla 12 kez (6 sn boyunca) PID'ler yeniden taranip damgalanir.
    static void StampPosIcon()
    {
        // ExtractIcon returns zero when the exe has no icon, and then nothing is stamped.
        IntPtr hIcon = ExtractIcon(IntPtr.Zero, Application.ExecutablePath, 0);
        if (hIcon == IntPtr.Zero) return;
        // Rounds keep running after a window is found, so windows that appear later within the
        // period are also stamped. Windows that already have the icon receive it again.
        for (int round = 0; round < 12; round++)
        {
            Thread.Sleep(500);
            HashSet<int> pids = KasaEdgePids();
            if (pids.Count == 0) continue;
            stampIcon = hIcon;
            stampPids = pids;
            EnumWindows(StampWindow, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Returns true on every path so that EnumWindows visits all top-level windows. Hidden windows
    /// and windows of other processes are skipped.
    /// </summary>
    static bool StampWindow(IntPtr hwnd, IntPtr lParam)
    {
        if (!IsWindowVisible(hwnd)) return true;
        uint p;
        GetWindowThreadProcessId(hwnd, out p);
        // The null check guards against a call made before any round has set the PID set.
        if (stampPids == null || !stampPids.Contains((int)p)) return true;
        SendMessage(hwnd, WM_SETICON, (IntPtr)1, stampIcon); // ICON_BIG -> taskbar butonu
        SendMessage(hwnd, WM_SETICON, IntPtr.Zero, stampIcon); // ICON_SMALL
        // simgeyle acilmis kasa ekrani tam ekran acilsin
        ShowWindow(hwnd, SW_SHOWMAXIMIZED);
        return true;
    }

    // Kasa ekraninin (ayri profil PosKasaEdge) msedge.exe surec kimlikleri
    static HashSet<int> KasaEdgePids()
    {
        // The set stays empty when no matching process exists or the query fails, and StampPosIcon
        // then skips that round.
        var set = new HashSet<int>();
        try
        {
            using (var q = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'"))
            using (var res = q.Get())
            {
                foreach (ManagementObject p in res)
                {
                    string cl = Convert.ToString(p["CommandLine"]) ?? "";
                    if (cl.IndexOf("PosKasaEdge", StringComparison.OrdinalIgnoreCase) >= 0)
                        set.Add(Convert.ToInt32(p["ProcessId"]));
                    // Each result object is disposed as soon as it has been read.
                    p.Dispose();
                }
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// A connection that completes within 400 ms counts as open. A timeout returns false without
    /// waiting longer, and a refused connection throws in EndConnect, which is caught. Disposing
    /// the client closes the probe connection.
    /// </summary>
    static bool PortOpen()
    {
        try
        {
            using (var c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect("127.0.0.1", 9247, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(400)) return false;
                c.EndConnect(ar);
                return true;
            }
        }
        catch { return false; }
    }
}
