/*
 * Sends AT commands to modems on serial ports to detect a modem, read SIM status and identity, and
 * unlock the SIM with a PIN or PUK. Each public method builds its own SerialPort with the same
 * 9600-8-N-1 settings and DTR and RTS raised. It sends one command ending in a carriage return,
 * waits a fixed three seconds, then treats the reply as a success if it contains "OK". No state is
 * kept between calls. The port name returned by GetPort matches what SupplyPIN and SupplyPUK take
 * as their port argument.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace JalvaZo
{
    public class ComPort
    {
        /// <summary>
        /// Returns true if at least one listed port answers the ATI1 query with a reply containing
        /// "OK". Once one port succeeds, later failing ports leave the result true. With no ports
        /// listed, or only ports that fail to open, it returns false.
        /// </summary>
        public Boolean DetectModem()
        {
            // Scanning costs about three seconds per port that opens; for example, four openable
            // ports take roughly twelve seconds before a result comes back.
            String[] ports = SerialPort.GetPortNames();
            Boolean modemFound = false;
            for (int i = 0; i < ports.Length; i++)
            {
                StringBuilder builder = new StringBuilder();
                SerialPort port = new SerialPort();
                port.PortName = ports[i];
                port.BaudRate = 9600;
                port.DataBits = 8;
                port.Parity = Parity.None;
                port.StopBits = StopBits.One;
                port.DtrEnable = true;
                port.RtsEnable = true;
                // WriteLine appends this carriage return, which is what ends an AT command line
                // for the modem.
                port.NewLine = "\r";
                // Open throws if the port is busy or missing. Such a port is skipped, and the
                // remaining ports are still scanned.
                try
                {
                    port.Open();
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    continue;
                }
                port.WriteLine("ATI1");
                // ReadExisting does not wait for data, so this fixed pause is the only time the
                // modem gets to answer; a slower reply is missed and counts as failure.
                Thread.Sleep(3000);
                String response = port.ReadExisting();
                builder.Append(response);
                // This is a plain substring test, so "OK" anywhere in the buffered text passes,
                // including inside echoed text.
                if (builder.ToString().Contains("OK"))
                {
                    modemFound = true;
                }
                else
                    if (modemFound.Equals(true))
                    {
                    }
                    else
                    {
                        modemFound = false;
                    }
                port.Close();
            }
            return modemFound;
        }

        /// <summary>
        /// Asks each port for SIM PIN status and returns the name of the last port whose reply
        /// contained "OK". Returns an empty string if no port did. If two ports answer, for example
        /// COM3 then COM5 in listing order, COM5 is returned.
        /// </summary>
        public String GetPort()
        {
            String[] ports = SerialPort.GetPortNames();
            Boolean modemFound = false;
            String port_found = "";
            for (int i = 0; i < ports.Length; i++)
            {
                StringBuilder builder = new StringBuilder();
                SerialPort port = new SerialPort();
                port.PortName = ports[i];
                port.BaudRate = 9600;
                port.DataBits = 8;
                port.Parity = Parity.None;
                port.StopBits = StopBits.One;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.NewLine = "\r";
                try
                {
                    port.Open();
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    continue;
                }
                port.WriteLine("AT+CPIN?");
                Thread.Sleep(3000);
                String response = port.ReadExisting();
                builder.Append(response);
                if (builder.ToString().Contains("OK"))
                {
                    modemFound = true;
                    port_found = ports[i];
                }
                else
                    if (modemFound.Equals(true))
                    {
                    }
                    else
                    {
                        modemFound = false;
                    }
                port.Close();
            }
            // An empty string here means no port answered, so callers must check for it before
            // passing it to SupplyPIN or SupplyPUK.
            return port_found;
        }

        /// <summary>
        /// Sends the same PIN status query as GetPort, but returns the whole raw reply text of the
        /// last port that answered "OK" rather than the port name. The caller has to parse the
        /// status out of that text itself. The result is empty when no port answers.
        /// </summary>
        public String DetectSIM()
        {
            String[] ports = SerialPort.GetPortNames();
            Boolean modemFound = false;
            String statusReply = "";
            for (int i = 0; i < ports.Length; i++)
            {
                StringBuilder builder = new StringBuilder();
                SerialPort port = new SerialPort();
                port.PortName = ports[i];
                port.BaudRate = 9600;
                port.DataBits = 8;
                port.Parity = Parity.None;
                port.StopBits = StopBits.One;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.NewLine = "\r";
                try
                {
                    port.Open();
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    continue;
                }
                port.WriteLine("AT+CPIN?");
                Thread.Sleep(3000);
                String response = port.ReadExisting();
                builder.Append(response);
                if (builder.ToString().Contains("OK"))
                {
                    modemFound = true;
                    statusReply = builder.ToString();
                }
                else
                    if (modemFound.Equals(true))
                    {
                    }
                    else
                    {
                        modemFound = false;
                    }
                port.Close();
            }
            return statusReply;
        }

        /// <summary>
        /// Sends AT+CIMI, which in the standard AT command set asks for the subscriber identity
        /// (IMSI). Returns the raw reply of the last port whose answer contained "OK", or an empty
        /// string.
        /// </summary>
        public String ReadSIM()
        {
            String[] ports = SerialPort.GetPortNames();
            Boolean modemFound = false;
            String identityReply = "";
            for (int i = 0; i < ports.Length; i++)
            {
                StringBuilder builder = new StringBuilder();
                SerialPort port = new SerialPort();
                port.PortName = ports[i];
                port.BaudRate = 9600;
                port.DataBits = 8;
                port.Parity = Parity.None;
                port.StopBits = StopBits.One;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.NewLine = "\r";
                try
                {
                    port.Open();
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    continue;
                }
                port.WriteLine("AT+CIMI");
                Thread.Sleep(3000);
                String response = port.ReadExisting();
                builder.Append(response);
                if (builder.ToString().Contains("OK"))
                {
                    modemFound = true;
                    identityReply = builder.ToString();
                }
                else
                    if (modemFound.Equals(true))
                    {
                    }
                    else
                    {
                        modemFound = false;
                    }
                port.Close();
            }
            return identityReply;
        }

        /// <summary>
        /// Opens only the port whose name exactly and case-sensitively matches the argument and
        /// sends the PIN. Returns true if the reply contains "OK". If the name is not among the
        /// listed ports, nothing is opened and the result is false.
        /// </summary>
        public Boolean SupplyPIN(String pin, String port)
        {
            String[] ports = SerialPort.GetPortNames();
            Boolean result = false;
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i].Equals(port))
                {
                    StringBuilder builder = new StringBuilder();
                    SerialPort serialPort = new SerialPort();
                    serialPort.PortName = ports[i];
                    serialPort.BaudRate = 9600;
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.DtrEnable = true;
                    serialPort.RtsEnable = true;
                    serialPort.NewLine = "\r";
                    // Unlike the scanning methods, this Open has no exception filter, so a busy or
                    // vanished port throws out to the caller and the port is not closed.
                    serialPort.Open();

                    // The PIN is reduced to its digits first, so "12 34" is sent as AT+CPIN=1234.
                    // A null or digit-free PIN sends AT+CPIN= with nothing after it.
                    serialPort.WriteLine("AT+CPIN="+DigitsOnly(pin));
                    Thread.Sleep(3000);

                    String response = serialPort.ReadExisting();
                    builder.Append(response);
                    // A wrong PIN gives a reply without "OK", so the result stays false; the
                    // modem's own error text is not returned.
                    if (builder.ToString().Contains("OK"))
                        result = true;
                    else
                        if (result.Equals(true))
                        {
                        }
                        else
                        {
                            result = false;
                        }
                    serialPort.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same port matching and OK test as SupplyPIN, but sends the PUK and a
        /// replacement PIN together.
        /// </summary>
        public Boolean SupplyPUK(String puk, String newPin, String port)
        {
            String[] ports = SerialPort.GetPortNames();
            Boolean result = false;
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i].Equals(port))
                {
                    StringBuilder builder = new StringBuilder();
                    SerialPort serialPort = new SerialPort();
                    serialPort.PortName = ports[i];
                    serialPort.BaudRate = 9600;
                    serialPort.DataBits = 8;
                    serialPort.Parity = Parity.None;
                    serialPort.StopBits = StopBits.One;
                    serialPort.DtrEnable = true;
                    serialPort.RtsEnable = true;
                    serialPort.NewLine = "\r";
                    serialPort.Open();

                    // A blocked SIM takes the PUK together with the new PIN that replaces the old
                    // one, "AT+CPIN=<PUK>,<new PIN>", both filtered to digits.
                    serialPort.WriteLine("AT+CPIN="+DigitsOnly(puk)+","+DigitsOnly(newPin));
                    // The same fixed three-second wait applies; a modem that needs longer to
                    // verify the PUK is read as a failure.
                    Thread.Sleep(3000);

                    String response = serialPort.ReadExisting();
                    builder.Append(response);
                    if (builder.ToString().Contains("OK"))
                        result = true;
                    else
                        if (result.Equals(true))
                        {
                        }
                        else
                        {
                            result = false;
                        }
                    serialPort.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Strips every character that is not a digit so that only digits reach the command line. A
        /// null input becomes an empty string instead of throwing. For example, "12-34" becomes
        /// "1234".
        /// </summary>
        private static String DigitsOnly(String value)
        {
            if (value == null)
                return "";
            // Char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
            return new String(value.Where(Char.IsDigit).ToArray());
        }
    }
}
