// Stand-in for the laser, which these machines lack: a simulated device on a pseudo-terminal, not the real
// firmware. Usage: mono SimulatedLaser.exe <link> <model> <serial> <wavelength> <firmware>
//   [--maker NAME] [--fault "<code>, <subcode>, \"<text>\""]
// It links the terminal under <link> (e.g. /dev/ttyUSB90) and removes the link on SIGTERM or SIGINT.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace SimulatedLaser
{
    /// <summary>
    /// Simulates a laser on a raw-mode pseudo-terminal whose slave path is symlinked at the given
    /// link until SIGTERM or SIGINT. A background thread reads ASCII lines ending in newline, drops
    /// a trailing carriage return and replies with CRLF. Identity, error and fault queries get
    /// fixed answers or dequeued entries. "NAME value" stores a setting without replying, and
    /// "NAME?" returns it. Any other line queues an undefined-header error and gets no reply.
    /// </summary>
    class Program
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern long read(int fd, byte[] buffer, ulong count);
        [DllImport("libc")] static extern long write(int fd, byte[] buffer, ulong count);

        static Queue<string> errors = new Queue<string>();
        static Queue<string> faults = new Queue<string>();
        static Dictionary<string, string> settings = new Dictionary<string, string>();
        static string identity;

        static int Main(string[] args)
        {
            string link = args[0], maker = "IPS";
            for (int i = 5; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--maker") maker = args[i + 1];
                if (args[i] == "--fault") faults.Enqueue(args[i + 1]);
            }
            identity = maker + ", " + args[1] + ", " + args[2] + ", " + args[3] + ", " + args[4];

            int master = posix_openpt((int)OpenFlags.O_RDWR | (int)OpenFlags.O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new Exception("no pseudo-terminal: " + Stdlib.GetLastError());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps the master readable while the library opens and closes the port.
            int slave = Syscall.open(slavePath, OpenFlags.O_RDWR | OpenFlags.O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            new Thread(() => Serve(master)) { IsBackground = true }.Start();
            Syscall.unlink(link);
            if (Syscall.symlink(slavePath, link) != 0)
                throw new Exception("cannot link " + link + ": " + Stdlib.GetLastError());
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            Syscall.unlink(link);
            return 0;
        }

        static void Serve(int master)
        {
            byte[] buffer = new byte[256];
            StringBuilder line = new StringBuilder();
            while (true)
            {
                long count = read(master, buffer, (ulong)buffer.Length);
                if (count <= 0) { Thread.Sleep(50); continue; }
                foreach (char c in Encoding.ASCII.GetChars(buffer, 0, (int)count))
                {
                    if (c != '\n') { line.Append(c); continue; }
                    string reply = Answer(line.ToString().TrimEnd('\r'));
                    line.Clear();
                    if (reply == null) continue;
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                    write(master, bytes, (ulong)bytes.Length);
                }
            }
        }

        static string Answer(string cmd)
        {
            if (cmd == "*IDN?") return identity;
            if (cmd == "SYST:ERR:COUN?") return errors.Count.ToString();
            if (cmd == "SYST:ERR?") return errors.Count > 0 ? errors.Dequeue() : "0, \"No error\"";
            if (cmd == "STAT?") return errors.Count + ", " + faults.Count;
            if (cmd == "ERR?") return faults.Count > 0 ? faults.Dequeue() : "0, 0, \"No error\"";
            string value;
            if (cmd.EndsWith("?") && settings.TryGetValue(cmd.TrimEnd('?'), out value)) return value;
            int space = cmd.IndexOf(' ');
            if (!cmd.EndsWith("?") && space > 0)
            {
                settings[cmd.Substring(0, space)] = cmd.Substring(space + 1);
                return null;
            }
            errors.Enqueue("-113, \"Undefined header\"");
            return null;
        }
    }
}
