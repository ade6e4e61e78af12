/*
 * Talks to a Qr3 display over a serial port at 9600 baud through one lazily created connection.
 * Every command is an ASCII tag in square brackets ending with CR LF, such as [QR] followed by the
 * payload. Send logs each command's text before writing it. A background task started with the
 * port logs every line the device sends back.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.SBPPlugin
{
    public class Qr3
    {
        SerialPort sp;

        static Qr3 _instance;

        Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;

            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;

            sp.Open();
            // The loop runs for the life of the process. ReadLine blocks until the device sends a
            // newline, so each reply is logged as one line.
            Task.Run(async () => {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            });
        }

        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    // If the port fails to open, the constructor throws before the reader task
                    // starts, _instance stays null, and the next access tries again.
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }
        public void SendQr(string qr)
        {
            try
            {
                List<byte> data = new List<byte>();
                // The payload follows the [QR] tag directly with no separator or length field, so
                // the CR LF alone marks where it ends.
                data.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(data.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Version()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(data.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(data.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Helper.Hide sends this immediately after Clear.
        /// </summary>
        public void Off()
        {
            try
            {
                List<byte> data = new List<byte>();
                data.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(data.ToArray());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
