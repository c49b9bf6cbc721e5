// Stand-in for a road-traffic camera, run against a TlvLib Server:
//   Camera HOST PORT SPEED LIMIT PLATE [PLATE...] [--image FILE]... [--wait SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TlvLib.Stubs {
    internal static class Program {
        public static int Main(string[] args) {
            var plates = new List<string>();
            var images = new List<byte[]>();
            var wait = 0;
            for (var i = 4; i < args.Length; i++) {
                if (args[i] == "--image") images.Add(File.ReadAllBytes(args[++i]));
                else if (args[i] == "--wait") wait = int.Parse(args[++i]);
                else plates.Add(args[i]);
            }
            if (args.Length < 5 || plates.Count == 0) {
                Console.Error.WriteLine("usage: Camera HOST PORT SPEED LIMIT PLATE [PLATE...] [--image FILE]... [--wait SECONDS]");
                return 2;
            }
            int speed = int.Parse(args[2]), limit = int.Parse(args[3]);

            var camera = new Camera(args[0], int.Parse(args[1]));
            var acks = new HashSet<string>();
            var allAcked = new ManualResetEventSlim();
            var reader = new Thread(() => {
                try {
                    while (true) {
                        var frame = camera.ReadFrame();
                        var line = Camera.Describe(frame);
                        Console.WriteLine("received " + line);
                        if (frame.IsResponse && frame.MessageId == 1000) {
                            lock (acks) {
                                acks.Add(line); // one per packet id
                                if (acks.Count == plates.Count) allAcked.Set();
                            }
                        }
                    }
                } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                    Console.WriteLine(ex is EndOfStreamException ? "the server closed the connection" : "connection lost: " + ex.Message);
                    Environment.Exit(1);
                }
            }) { IsBackground = true };
            reader.Start();

            Console.WriteLine("sending camera status 1003");
            camera.SendStatus();
            for (var i = 0; i < plates.Count; i++) {
                var id = Camera.PacketId(plates[i], i + 1);
                Console.WriteLine("sending plate report 1000: {0}, speed {1}/{2}, {3} image(s), packet id {4}", plates[i], speed, limit, images.Count, id);
                camera.SendPlate(plates[i], speed, limit, id, images);
            }
            allAcked.Wait();
            Console.WriteLine("every plate acked");
            Thread.Sleep(TimeSpan.FromSeconds(wait));
            return 0;
        }
    }
}
