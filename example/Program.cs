using System;
using System.Net;
using System.Net.Sockets;
using CyneRa.PelleRio;

// Opens an AwnService on a connection as a user would, and prints what comes back. The network
// manager's side is a listener on this machine.
var manager = new TcpListener(IPAddress.Loopback, 0);
manager.Start();
using var client = new TcpClient();
client.Connect((IPEndPoint)manager.LocalEndpoint);

var service = new AwnService { DId = "example", DLoc = "loopback" };
service.MessageReceived += (sender, message) => Console.WriteLine("Message: " + message.Text);
service.SendReceived += (sender, send) => Console.WriteLine("Send: " + send.Reference.Id);
service.LinkLost += (sender, e) => Console.WriteLine("Link lost.");

try
{
    service.Open(client.GetStream());
    Console.WriteLine("Opened; active: " + service.Active);
    service.Close();
}
catch (Exception e)
{
    Console.WriteLine("Open refused: " + e.GetType().Name + ": " + e.Message);
}
finally
{
    manager.Stop();
}
