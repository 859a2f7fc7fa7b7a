/*
 * Runs a loopback TCP server. One accept thread hands each connection to its own background
 * thread, which answers every request line with one reply line built by Reply from the boards in
 * App.S2309.Interfaces. Start is called once, by the main window on load.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Lets scripts on this machine drive the boards over TCP on 127.0.0.1 (port SCRIPT_PORT). One
    /// request a line: "&lt;serial&gt; &lt;command&gt;" is answered by that board's Command, and
    /// "&lt;serial&gt; frame &lt;hex&gt;" by its Frame, in hex. One reply line each.
    /// </summary>
    public static class ScriptLink
    {
        public static void Start()
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, Properties.Settings.Default.SCRIPT_PORT);
                // A port already in use throws here; the catch below reports it, and the program
                // runs on without a script link.
                listener.Start();
                Thread thread = new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        // There is one thread per client, so several scripts can drive boards at
                        // the same time.
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show("the script link cannot listen on port " + Properties.Settings.Default.SCRIPT_PORT + "\n" + e.Message);
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                // AutoFlush sends each reply at once. ReadLine gives null when the script closes
                // its end, and the usings then close the connection.
                using (client)
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(Reply(line));
                    }
                }
            }
            catch (IOException)
            {
                // the script closed the link
            }
        }

        /// <summary>
        /// Example: "FT2004A1 PortStart A429_TX_0", or "FT2004A1 frame A5A50012…A5A5" for a
        /// 75-byte frame.
        /// </summary>
        static string Reply(string line)
        {
            // The line splits into at most two parts: the serial, then the rest as one command.
            // For example, "FT2004A1 PortStart A429_TX_0" gives "FT2004A1" and "PortStart
            // A429_TX_0".
            string[] words = line.Trim().Split(new char[] { ' ' }, 2);
            S2309_Interface iface = App.S2309.Interfaces.ToList().FirstOrDefault(pred => pred.SerialNumber == words[0]);
            if (iface == null) return "error: unknown serial '" + words[0] + "'";
            if (words.Length < 2) return "error: no command";
            try
            {
                // Only "frame" followed by a space selects a frame. A second space after the
                // serial sends the line to Command instead.
                if (words[1].StartsWith("frame "))
                {
                    string hex = words[1].Substring(6).Replace(" ", "");
                    // Spaces are removed first. An odd last digit is dropped, so "A5A50" gives A5
                    // A5, and a non-hex pair throws FormatException into the catch.
                    byte[] frame = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                    byte[] reply = iface.Frame(frame);
                    return (reply == null) ? "error: no reply to this frame" : BitConverter.ToString(reply).Replace("-", "");
                }
                return iface.Command(words[1]) ?? "error: unknown command '" + words[1] + "'";
            }
            catch (Exception e)
            {
                // Every error is caught, so the script still gets exactly one line.
                return "error: " + ((e.InnerException != null) ? e.InnerException.Message : e.Message);
            }
        }
    }
}
