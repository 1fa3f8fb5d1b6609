/*
 * Finds the lasers with detectports.getvalidports, connects to the first one, then sends each
 * command-line argument to it and prints the outcome. Arguments ending in "?" go through sendQuery
 * and their reply is printed; others go through sendCommand. It returns 1 when no laser is found
 * or the connection fails, and it finally prints everything the logger wrote.
 */
using System;
using System.Windows.Forms;
using LaserPanelUserControl;

class Program
{
    static int Main(string[] args)
    {
        // The text box is never shown; it only collects the log for printing at the end.
        var box = new TextBox { Multiline = true };
        var logger = new TextBoxLogger(box);
        var lasers = detectports.getvalidports(logger);
        if (lasers.Count == 0)
        {
            Console.WriteLine("No laser found.");
            return 1;
        }
        Console.WriteLine("Lasers found: " + string.Join("; ", lasers));
        // Entries look like " SN-HPU-976, HPU-976, 976nm:" followed by the port, so the text after
        // the first colon is the port name handed to the controller.
        var laser = new LaserController(lasers[0].Substring(lasers[0].IndexOf(':') + 1));
        if (!laser.connecttoPort(logger))
            return 1;
        foreach (string arg in args)
        {
            try
            {
                if (arg.EndsWith("?"))
                    Console.WriteLine(arg + " -> " + laser.sendQuery(arg, logger));
                else
                {
                    laser.sendCommand(arg, logger);
                    Console.WriteLine(arg + " -> OK");
                }
            }
            catch (Exception e)
            {
                // One failing argument is reported and the loop goes on with the next.
                Console.WriteLine(arg + " -> laser error:\n" + e.Message);
            }
        }
        laser.Disconnect();
        Console.WriteLine("Log:\n" + box.Text);
        return 0;
    }
}
