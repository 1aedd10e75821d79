// The push service stand-in as a program (see PushServer.cs): listens at PUSH_SERVICE_URL until stopped.
using System;
using System.Threading;

namespace PushService
{
    internal static class Program
    {
        public static void Main()
        {
            var url = Environment.GetEnvironmentVariable("PUSH_SERVICE_URL") ?? "http://127.0.0.1:5080/";
            using (var server = new PushServer(url))
            {
                server.Start();
                Console.WriteLine("push service stand-in listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
