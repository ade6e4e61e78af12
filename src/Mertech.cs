/*
 * Talks to a Mertech QR display over a serial port, keeping one lazily created connection for the
 * whole process. SendQr wraps the payload in a length-prefixed binary frame, and Clear sends one
 * fixed byte sequence. Both write the bytes directly, read no reply, and log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Resto.Front.Api.SBPPlugin
{
    public class Mertech
    {
        SerialPort sp;

        static Mertech _instance;

        /// <summary>
        /// The port is opened during construction at 115200 baud. If Open throws, no instance is
        /// stored and the next Instance access tries again.
        /// </summary>
        Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;

            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;

            sp.Open();
        }

        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The COM port name is read only when the first instance is created; later
                    // changes to qr_display_com do not affect the open connection.
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }
                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }
        public void SendQr(string qr)
        {
            try
            {
                byte[] qr_bytes = Encoding.UTF8.GetBytes(qr);
                List<byte> data = new List<byte>();
                data.Add(0x02);
                data.Add(0xF2);
                data.Add(0x02);

                // The length is written as two bytes, high byte first, so a 300-byte payload gives
                // 0x01 then 0x2C. Only the low 16 bits are kept, so the frame carries the length
                // modulo 65536.
                data.Add((byte)(qr_bytes.Length >> 8));
                data.Add((byte)(qr_bytes.Length & 0xff));
                data.AddRange(qr_bytes);
                data.Add(0x02);
                data.Add(0xF2);
                data.Add(0x03);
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
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
