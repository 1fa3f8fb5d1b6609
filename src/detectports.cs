/*
 * Probes every serial port name the system reports and returns the ones whose device answers an
 * identification query as a laser. Each port is opened at 115200 baud with 100 ms timeouts, sent
 * "*IDN?", and read for one reply line. A reply containing "IPS" is split on commas to fill the
 * static model, serial and wavelength fields and to add an entry to the result. Ports that time
 * out, throw, or answer otherwise are closed, disposed and skipped. Each step is written to the
 * logger when one is supplied.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace LaserPanelUserControl
{
    public class detectports
    {

        /// <summary>
        /// Reset to null at the start of every scan; the scan itself never assigns an open port
        /// here.
        /// </summary>
        public static SerialPort connection = null;

        /// <summary>
        /// Overwritten for each port that identifies, so after a scan these hold the values of the
        /// last matching port in enumeration order.
        /// </summary>
        public static string model = "";
        public static string serial = "";
        public static string wavelength = "";


        // FW version
        public static string fwVersion = "";

        public static List<string> getvalidports(TextBoxLogger log = null)
        {
            List<string> ports = new List<string>();


            connection = null;
            if(log != null)
            {
                log.LogLine("Attempting to gather all connected Lasers to the computer");
            }

            string[] commportlist = SerialPort.GetPortNames();
            // Removes repeated names so no port is opened and queried twice in one scan.
            commportlist = commportlist.Distinct().ToArray();

            if (log != null)
            {
                if(commportlist.Length > 0)
                {
                    log.Log("Detected port(s) ");
                    foreach (var item in commportlist)
                    {
                        log.Log(item + " ");
                    }
                    log.LogLine("");
                }
                else
                {
                    log.LogLine("Did not detect any available serial ports");
                }


            }

            foreach (var item in commportlist)
            {
                if (log != null)
                {
                    log.LogLine("Connecting to port " + item + "...");
                }

                SerialPort serialPort = new SerialPort(item, 115200);

                serialPort.ReadTimeout = 100;
                serialPort.WriteTimeout = 100;
                
                string msg = "";
                try
                {
                    serialPort.Open();
                    serialPort.WriteLine("*IDN?");
                    // Blocks until a newline arrives or 100 ms pass, in which case a
                    // TimeoutException sends control to the first catch.
                    msg = serialPort.ReadLine();
                    System.Console.WriteLine(msg);
                }
                catch (TimeoutException)
                {
                    if (serialPort != null)
                    {
                        if (serialPort.IsOpen)
                        {
                            // close port
                            try
                            {
                                serialPort.Close();
                            }
                            catch (System.IO.IOException)
                            {
                            }
                            serialPort.Dispose();
                        }
                    }
                    if (log != null)
                    {
                        log.LogLine(item + " failed to respond within 100ms");
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.LogLine(item + " had an error: " + ex.Message);
                    }
                    try
                    {
                        serialPort.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    serialPort.Dispose();
                    continue;
                }

                // Expects at least four comma-separated fields, for example "IPS,M1,123,785" on
                // COM3 gives model "M1", serial "123", wavelength "785".
                if (msg.Contains("IPS"))
                {
                    if (log != null)
                    {
                        log.LogLine("Connected on " + item);
                    }
                    System.Console.WriteLine(msg);
                    String[] str = msg.Split(',');
                    model = str[1];
                    serial = str[2];
                    wavelength = str[3];
                    serialPort.Close();
                    // With the example above, the entry is "123,M1,785:COM3", so callers can split
                    // the port name off after the colon.
                    ports.Add(serial + "," + model + "," + wavelength + ":" + item);
                }
                else
                {
                    if (log != null)
                    {
                        log.LogLine(item + " does not identify correctly");
                    }

                    try
                    {
                        serialPort.Close();
                    }
                    catch (Exception)
                    {
                    }
                    serialPort.Dispose();
                }
            }
            // Empty when no ports exist or none identify.
            return ports;
        }
    }
}
