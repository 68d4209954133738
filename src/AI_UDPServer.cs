using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZALVETIA.Rescue.Lib;

namespace CSR
{
    /// <summary>
    /// Links each team's robot with a control program over UDP on this machine. The program's
    /// endpoint is learned from what it sends, and every datagram goes to that robot's
    /// Receive_AIData.
    /// </summary>
    public static class AI_UDPServer
    {
        /// <summary>Longer frames go out in pieces; the receiver joins them by their markers.</summary>
        private const int MaxDatagram = 60000;

        private class Link
        {
            public UdpClient Socket;
            public IPEndPoint Client;
            public DIY_WheelWithArm_RobotEntity Robot;
        }

        private static readonly Dictionary<int, Link> _links = new Dictionary<int, Link>();

        /// <summary>Listens on the loopback port (0 picks a free one) and returns the port.</summary>
        public static int Start(int team, int port, DIY_WheelWithArm_RobotEntity robot)
        {
            Link link = new Link { Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)), Robot = robot };
            lock (_links) _links[team] = link;
            new Thread(() => Receive(link)) { IsBackground = true }.Start();
            return ((IPEndPoint)link.Socket.Client.LocalEndPoint).Port;
        }

        private static void Receive(Link link)
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] data = link.Socket.Receive(ref from);
                    link.Client = from;
                    try
                    {
                        link.Robot.Receive_AIData(data);
                    }
                    catch (Exception)
                    {
                        // A frame the robot can't take is dropped; the link stays open.
                    }
                }
            }
            catch (Exception)
            {
                // The socket was closed by Stop.
            }
        }

        /// <summary>Does nothing until the team's program has sent something.</summary>
        public static void SendToBot(int team, byte[] data)
        {
            Link link;
            lock (_links)
            {
                if (!_links.TryGetValue(team, out link)) return;
            }
            IPEndPoint client = link.Client;
            if (client == null) return;
            for (int offset = 0; offset < data.Length; offset += MaxDatagram)
                link.Socket.Client.SendTo(data, offset, Math.Min(MaxDatagram, data.Length - offset), SocketFlags.None, client);
        }

        public static void Stop()
        {
            lock (_links)
            {
                foreach (Link link in _links.Values) link.Socket.Close();
                _links.Clear();
            }
        }
    }
}
