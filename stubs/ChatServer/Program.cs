// Stand-in for the chat server that ChatClientWPF talks to; not part of the product.
// Listens on 127.0.0.1:8080 and relays every chunk of bytes a client sends to every
// connected client, the sender included. A client that closes or breaks is dropped.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

var clients = new List<NetworkStream>();
var listener = new TcpListener(IPAddress.Loopback, 8080);
listener.Start();
Console.WriteLine("Chat server stand-in listening on 127.0.0.1:8080");

while (true)
{
    var stream = (await listener.AcceptTcpClientAsync()).GetStream();
    lock (clients) clients.Add(stream);
    _ = Task.Run(() => Serve(stream));
}

void Serve(NetworkStream stream)
{
    var data = new byte[1024];
    try
    {
        int bytesRead;
        while ((bytesRead = stream.Read(data, 0, data.Length)) > 0)
        {
            lock (clients)
            {
                foreach (var other in clients.ToArray())
                {
                    try { other.Write(data, 0, bytesRead); }
                    catch (Exception) { Drop(other); }
                }
            }
        }
    }
    catch (Exception) { }
    lock (clients) Drop(stream);
}

void Drop(NetworkStream stream)
{
    clients.Remove(stream);
    stream.Close();
}
