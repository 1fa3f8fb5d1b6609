/*
 * Talks to a laser over a serial port at 115200 baud using line-based text commands. connecttoPort
 * probes the single port given to the constructor, while attemptConnection probes every port the
 * system lists. Both send "*IDN?", and on a matching reply they keep that open port in connection
 * and fill model, serial, wavelength and fwVersion from its comma-separated fields. Once
 * connected, sendCommand and sendQuery write a command, then poll the device's error count, drain
 * its error queue and check its status line, throwing with the collected errors. sendBasicCommand
 * only writes and reads one line, and Disconnect closes the kept port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;

namespace LaserPanelUserControl
{
    public class LaserController
    {
        /// <summary>
        /// Used only by connecttoPort; attemptConnection scans the system's port list and ignores
        /// this value.
        /// </summary>
        private string comport;
        /// <summary>
        /// Starts at 1 and goes up by one each time attemptConnection scans every listed port
        /// without a match; nothing in this class reads it.
        /// </summary>
        public int connectionTries = 1;
        /// <summary>
        /// Stays null until an identify succeeds, and attemptConnection resets it to null first, so
        /// every send method throws NullReferenceException on .IsOpen if no connect call has
        /// succeeded.
        /// </summary>
        public System.IO.Ports.SerialPort connection = null;
        public string model = "";
        public string serial = "";
        public string fwVersion = "";
        public string wavelength = "";
        public bool isConnected = false;
        /// <summary>
        /// Replaced with a fresh list at the start of each sendCommand and sendQuery, so it only
        /// holds error lines from the most recent call.
        /// </summary>
        private List<string> errors = new List<string>();
        public LaserController(string comport)
        {
            this.comport = comport;
            
        }

        /// <summary>
        /// Needs connection to be set and open; the reply keeps its trailing carriage return
        /// because ReadLine stops at the default "\n" newline.
        /// </summary>
        public string testport()
        {
            connection.WriteLine("*IDN?");
            string resp = connection.ReadLine();
            Console.WriteLine(resp);
            return resp;
        }

        
        /// <summary>
        /// Returns true only when the port answers "*IDN?" with text containing "IPS"; on success
        /// the port is left open and handed to connection, and on every failure path it is closed
        /// and disposed.
        /// </summary>
        public bool connecttoPort(TextBoxLogger log = null)
        {
            isConnected = false;
            if (log != null)
                log.LogLine("Connecting to port " + comport + "...");
            SerialPort testPort = new SerialPort(this.comport, 115200);
            // Short timeouts make a silent or wrong device fail within 100 ms with
            // TimeoutException instead of blocking the caller.
            testPort.ReadTimeout = 100;
            testPort.WriteTimeout = 100;
            string resp = "";
            try
            {
                testPort.Open();
                testPort.WriteLine("*IDN?");
                resp = testPort.ReadLine();
            }
            catch (System.TimeoutException)
            {
                // If the port opened but the read timed out, it is closed and false is returned
                // here; if it never opened, only a log line is written and execution falls through
                // with resp still "", which fails the "IPS" check and returns false below.
                if (testPort != null && testPort.IsOpen)
                {
                    try
                    {
                        testPort.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        // couldn't close port, it was probably already closd or something weird is going on
                    }
                    testPort.Dispose();
                    return false;
                }
                else
                {
                    if (log != null)
                        log.LogLine(this.comport + " failed to respond within 100ms");
                }
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogLine(comport + " had an error: " + e.Message);
                try
                {
                    testPort.Close();
                }
                catch (System.IO.IOException)
                {
                    // couldn't close port, it was probably already closd or something weird is going on
                }
                testPort.Dispose();
                return false;
            }

            // The check is looser than attemptConnection's "IPS, HPU". Fields are split on ','
            // without trimming, so a reply "IPS, A, B, C, D" gives model " A" with a leading
            // space, and a reply with fewer than five fields throws IndexOutOfRangeException.
            if (resp.Contains("IPS"))
            {

                if (log != null)
                    log.LogLine("Connected on " + comport);
                this.isConnected = true;
                string[] split = resp.Split(',');
                this.model = split[1];
                this.serial = split[2];
                this.wavelength = split[3];
                this.fwVersion = split[4];
                // The open port now belongs to connection; it is only closed again by Disconnect.
                this.connection = testPort;
                Console.WriteLine(testPort.PortName);
                Console.WriteLine("Transefered port is :");
                Console.WriteLine(connection.PortName);
                Console.WriteLine("model no is " + model);
                return true;

            }
            else
            {
                if (log != null)
                    log.LogLine(comport + " does not identify correctly");

                if (testPort != null)
                {
                    try
                    {
                        testPort.Close();
                    }
                    catch (Exception)
                    {
                        // couldn't close port, it was probably already closd or something weird is going on
                    }

                    testPort.Dispose();
                }
                return false;
            }
        }

        /// <summary>
        /// Tries each port name in system order and stops at the first one whose "*IDN?" reply
        /// contains "IPS, HPU". A timeout or any other exception on one port is logged, and that
        /// port is released before moving on.
        /// </summary>
        public bool attemptConnection(TextBoxLogger log = null)
        {
            this.connection = null;
            this.isConnected = false;
            if (log != null)
                log.LogLine("Attempting to connect to the laser over serial...");
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            if (log != null)
                if (ports.Length == 0)
                    log.LogLine("Did not detect any available serial ports");
                else
                {
                    log.Log("Detected port(s) ");
                    foreach (var port in ports)
                    {
                        log.Log(port + " ");
                    }
                    log.LogLine("");
                }

            foreach (string port in ports)
            {
                if (this.connection != null && this.connection.IsOpen)
                    return true;
                if (log != null)
                    log.LogLine("Connecting to port " + port + "...");
                SerialPort testPort = new SerialPort(port, 115200);
                testPort.ReadTimeout = 100;
                testPort.WriteTimeout = 100;
                string resp = "";
                try
                {
                    testPort.Open();
                    testPort.WriteLine("*IDN?");
                    resp = testPort.ReadLine();
                }
                catch (System.TimeoutException)
                {
                    // Unlike connecttoPort, a timeout here always continues to the next port
                    // rather than returning.
                    if (testPort != null && testPort.IsOpen)
                    {
                        try
                        {
                            testPort.Close();
                        }
                        catch (System.IO.IOException)
                        {
                            // couldn't close port, it was probably already closd or something weird is going on
                        }
                        testPort.Dispose();
                    }
                    if(log != null)
                        log.LogLine(port + " failed to respond within 100ms");
                    continue;
                }
                catch (Exception e)
                {
                    if (log != null)
                        log.LogLine(port + " had an error: " + e.Message);
                    try
                    {
                        testPort.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        // couldn't close port, it was probably already closd or something weird is going on
                    }
                    testPort.Dispose();
                    continue;
                }
                
                // Requires the exact substring with a comma and space, so "IPS,HPU" would not
                // match. Field parsing then works as in connecttoPort, with untrimmed fields and
                // at least five of them required.
                if (resp.Contains("IPS, HPU"))
                {

                    if (log != null)
                        log.LogLine("Connected on " + port);
                    this.isConnected = true;
                    string[] split = resp.Split(',');
                    this.model = split[1];
                    this.serial = split[2];
                    this.wavelength = split[3];
                    this.fwVersion = split[4];
                    this.connection = testPort;
                    return true;

                }
                else
                {
                    if (log != null)
                        log.LogLine(port + " does not identify correctly");
                 
                    if (testPort != null)
                    {
                        try
                        {
                            testPort.Close();
                        }
                        catch (Exception)
                        {
                            // couldn't close port, it was probably already closd or something weird is going on
                        }

                        testPort.Dispose();
                        }
                }

                
            }
            // Reached only when no port matched, which includes the case of an empty port list.
            this.connectionTries++;
            return false;
        }
        /// <summary>
        /// Throws NullReferenceException if no connection was ever made. An IOException from Close
        /// is swallowed so Dispose still runs, and the field keeps the disposed port rather than
        /// being reset to null.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this.connection.Close();
            }
            catch (System.IO.IOException)
            {
                // couldn't close port, it was probably already closd or something weird is going on
            }
            this.connection.Dispose();
            this.isConnected = false;
        }

        /// <summary>
        /// Writes the command, then asks the device for its error count. A count reply other than
        /// exactly "0\r" makes it read "SYST:ERR?" lines until the "0, \"No error\"\r" line,
        /// storing each earlier line in errors. Finally it reads "STAT?" and throws if either check
        /// failed; nothing is returned on success.
        /// </summary>
        public void sendCommand(string cmd, TextBoxLogger logger = null)
        {
            if (!connection.IsOpen)
            {
                throw new Exception("Port is not open");
            }
            logger?.LogLine(cmd);
            connection.WriteLine(cmd);
            Console.WriteLine(cmd);
            
            string resp = "error";
            Boolean errs = false;
            errors = new List<string>();
            logger?.LogLine("SYST:ERR:COUN?");
            connection.WriteLine("SYST:ERR:COUN?");
            resp = connection.ReadLine();
            logger?.LogLine(resp);
            // Comparisons include the trailing "\r" because ReadLine cuts at "\n" only. If the
            // device never sends the exact no-error text, the loop keeps reading until ReadLine
            // throws TimeoutException.
            if (resp != "0\r")
            {
                errs = true;
                string err = "err";
                while(true)
                {
                    logger?.LogLine("SYST:ERR?");
                    connection.WriteLine("SYST:ERR?");
                    err = connection.ReadLine();
                    logger?.LogLine(err);
                    if (err != "0, \"No error\"\r")
                        errors.Add(err);
                    else
                        break;
                }
                
                
            }
            logger?.LogLine("STAT?");
            this.connection.WriteLine("STAT?");
            resp = this.connection.ReadLine();
            logger?.LogLine(resp);
            // A status reply must contain ", 0\r", meaning a last field of 0. If only this check
            // fails, errors is empty and the thrown message is an empty string.
            if (!resp.Contains(", 0\r"))
                errs = true;
            if(errs)
            {
                // Each stored error becomes a tab-indented line ending in CRLF. For example, two
                // errors e1 and e2 give "\te1\r\n\te2\r\n".
                string errinfo = "";
                foreach(var e in errors)
                {
                    errinfo += "\t" + e + "\r\n";
                }
                throw new Exception(errinfo);
            }
            
            

        }
        /// <summary>
        /// Reads the command's own reply line before any error polling, so that reply is not
        /// mistaken for the error count. It is returned only when the count is "0\r" and the status
        /// reply contains ", 0\r"; otherwise an exception replaces it.
        /// </summary>
        public string sendQuery(string cmd, TextBoxLogger logger = null)
        {
            if (!connection.IsOpen)
            {
                throw new Exception("Port is not open");
            }
            logger?.LogLine(cmd);
            connection.WriteLine(cmd);
            string resp = connection.ReadLine();
            logger?.LogLine(resp);
            Boolean errs = false;
            errors = new List<string>();
            logger?.LogLine("SYST:ERR:COUN?");
            this.connection.WriteLine("SYST:ERR:COUN?");
            string errCount = this.connection.ReadLine();
            logger?.LogLine(errCount);
            if (errCount != "0\r")
            {
                errs = true;
                string err = "err";
                while(true)
                {
                    logger?.LogLine("SYST:ERR?");
                    connection.WriteLine("SYST:ERR?");
                    err = connection.ReadLine();
                    logger?.LogLine(err);
                    if (err != "0, \"No error\"\r")
                        errors.Add(err);
                    else
                        break;
                }

            }
            logger?.LogLine("STAT?");
            this.connection.WriteLine("STAT?");
            // Reuses errCount to hold the "STAT?" reply.
            errCount = this.connection.ReadLine();
            logger?.LogLine(errCount);
            if (!errCount.Contains(", 0\r"))
                errs = true;
            // Unlike sendCommand, a failure also drains "ERR?" until its three-field no-error
            // line. These lines are appended to the same errors list as the "SYST:ERR?" lines, so
            // the message can mix both kinds.
            if (errs)
            {
                string err;
                while(true)
                {
                    logger?.LogLine("ERR?");
                    connection.WriteLine("ERR?");
                    err = connection.ReadLine();
                    logger?.LogLine(err);
                    if (err != "0, 0, \"No error\"\r")
                        errors.Add(err);
                    else
                        break;
                }
                string errinfo = "";
                foreach (var e in errors)
                {
                    errinfo += "\t" + e + "\r\n";
                }
                throw new Exception(errinfo);
            }
            return resp;

        }
        /// <summary>
        /// Skips all error and status polling. Only TimeoutException is caught and turned into "",
        /// so a command that sends no reply returns "" after the 100 ms read timeout set by the
        /// connect methods; other exceptions reach the caller.
        /// </summary>
        public string sendBasicCommand(string cmd, TextBoxLogger logger = null)
        {
            if (!this.connection.IsOpen)
            {
                throw new Exception("Port is not open");
            }
            logger?.LogLine(cmd);
            this.connection.WriteLine(cmd);
            try
            {
                var resp = this.connection.ReadLine();
                logger?.LogLine(resp);
                return resp;
            }
            catch (System.TimeoutException)
            {
                return "";
            }
            

        }
    }
}
