/*
 * Drives a QR display on the serial port named by qr_display_com. A single instance is created on
 * first access; it opens the port at 2400 baud and starts a background task that logs each line
 * the device sends. Commands are newline-terminated text, and Send waits until no unread input
 * remains before writing.
 */
using Resto.Front.Api.SBPPlugin.Properties;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Resto.Front.Api.SBPPlugin
{
    public class Display
    {

        SerialPort sp;
        private static Display _instance;

        private Display(string com)
        {

            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();

            // The loop never ends; ReadLine blocks until the device sends a full line.
            Task.Run(() =>
            {
                while (true)
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
            });
        }

        public static Display Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Display(Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(string command)
        {
            // Polls every 100 ms while input is pending, which the reader task drains, so device
            // output is consumed before a new command goes out.
            while (sp.BytesToRead > 0)
                Thread.Sleep(100);

            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            Send("qr=" + qr);
        }
        public void Clear()
        {
            // Send appends its own newline, so the device receives "img=" followed by two
            // newlines.
            Send("img=\n");
        }
    }
}
