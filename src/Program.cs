/*
 * Reads a COM port name and an IP address from two text files, opens a 9600-baud serial link to
 * the Arduino, then serves one TCP connection on port 80 at a time in an endless loop. From each
 * connection a single receive of up to 100 bytes is decoded as UTF-8, printed and written
 * unchanged to the serial port. Any failure outside the per-connection socket handling ends the
 * loop, prints troubleshooting hints and waits for Enter.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SNESControllerServer
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                String ip = "";
                String com = "";
                string[] comlines = File.ReadAllLines("com.txt");
                // Each pass overwrites com, so only the last line of com.txt is used; an empty
                // file leaves com as "", and Open then fails into the outer catch.
                foreach (string line in comlines)
                {
                    com = line;
                }
                SerialPort arduino = new SerialPort();
                arduino.BaudRate = 9600;
                arduino.PortName = com;
                arduino.Open();
                arduino.Write("");

                // The serial port is already open here, so a missing or bad serverip.txt fails
                // after the port opens; again only the last line counts.
                string [] lines = File.ReadAllLines("serverip.txt");
                foreach(string line in lines)
                {
                    ip = line;
                }
                Console.WriteLine("SNES CONTROLLER EMULATOR SERVER");
                Console.WriteLine("Version 1.1");
                Console.WriteLine("by Sam Carter - snes.example");
                Console.WriteLine("The arduino is connected to: " + com + " (change in com.txt)");
                Console.WriteLine("Server IP Address: " + ip + " (change in serverip.txt)");
                Console.WriteLine("The server is running at port 80.\n");
                while (true)
                {
                    //Get a ip address that is running the server
                    IPAddress serverip = IPAddress.Parse(ip);
                    //Creating a new instance connection for clients to connect
                    TcpListener Server = new TcpListener(serverip, 80);
                    Server.Start();
                    //display waiting for connection to the console
                    Console.WriteLine("Waiting for a connection.....");
                    //check to see if a connection is there to connect
                    Socket connectionSocket = Server.AcceptSocket();
                    Console.WriteLine("Connection accepted from " + connectionSocket.RemoteEndPoint);
                    // One Receive returns at most 100 bytes; any further bytes are dropped when
                    // the socket closes. A client that closes without sending gives Received 0, so
                    // an empty string is forwarded.
                    Byte[] receivedBytes = new byte[100];
                    // Only socket errors are caught here; a serial write failure escapes to the
                    // outer catch and stops the server.
                    try
                    {
                        int Received = connectionSocket.Receive(receivedBytes);
                        string s = Encoding.UTF8.GetString(receivedBytes, 0, Received);
                        Console.WriteLine("INPUT: " + s);
                        arduino.Write(s);
                        Thread.Sleep(1);
                    }
                    catch(SocketException e)
                    {
                        //the client dropped the connection: show why and wait for the next one
                        Console.WriteLine("Connection lost: " + e.Message);
                    }
                    connectionSocket.Close();
                    // The listener is stopped and rebuilt on every pass, so clients are accepted
                    // strictly one after another.
                    Server.Stop();
                }
                
            }
            catch(Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message + "\n");
                Console.WriteLine("Make sure the server IP address in 'serverip.txt' is correct.");
                Console.WriteLine("Make sure the COM port in 'com.txt' is correct.");
                Console.WriteLine("Make sure the arduino is connected and powered on.");
                Console.WriteLine("Make sure 'serverip.txt' and 'com.txt' are both located in the same directory\nas this .exe.\n");
                Console.WriteLine("PRESS ENTER TO QUIT.");
            }
            // The loop never exits, so this is reached only after the outer catch.
            Console.ReadLine();
        }
    }
}
