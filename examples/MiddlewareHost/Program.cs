// Console host of the QUATELIN middleware: it does the part of the application that loads it.
// Client messages come from standard input, messages to the client go to standard output, and the
// bracelets are TouchDIVER stand-ins (stubs/TouchDiver) read from the JSON file named on the command line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using QUATELIN;
using QUATELIN.StandIns;

namespace MiddlewareHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The only accepted argument is the settings file. Anything else prints the usage to
            // standard error and exits with code 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MiddlewareHost <touchdivers.json>");
                return 1;
            }

            // Only the first two entries are used. A bracelet's index in this array is the device
            // ID that events and packs carry.
            TouchDiverStandIn[] bracelets = JsonConvert.DeserializeObject<List<TouchDiverSettings>>(File.ReadAllText(args[0]))
                .Take(2).Select(settings => new TouchDiverStandIn(settings)).ToArray();

            Communication middleware = Communication._quatelinCommunication;
            middleware.MessageReceivedFromMiddleware += message => Console.WriteLine(message);
            middleware.PackReceivedFromMiddleware += (pack, deviceID) => bracelets[deviceID].Receive(pack);
            // Status changes and logs go to standard error, so standard output carries only client
            // messages.
            Status.deviceCurrentStatusReady += info => Console.Error.WriteLine("status: " + info.DeviceID + " " + info.CurrentStatus);
            QuatelinLogger.LogInfoReady += log => Console.Error.WriteLine("log: " + log.LogLevel + " " + log.PackTag + " " + log.DeviceID + " " + log.PackDescription + " " + log.Content);

            // Each bracelet is announced as connected with its hand side before its confirm is
            // queued. Nothing reaches the middleware from it until the loop's first pass.
            for (int deviceID = 0; deviceID < bracelets.Length; deviceID++)
            {
                middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(true, deviceID, (int)bracelets[deviceID].Settings.HandSide));
                bracelets[deviceID].Connect();
            }

            // The main thread fills this queue and the loop thread empties it. inputEnded tells
            // the loop that no more lines will come.
            ConcurrentQueue<string> clientLines = new ConcurrentQueue<string>();
            bool inputEnded = false;
            Thread loop = new Thread(() =>
            {
                QuatelinSdkProtocol quatelinSdkProtocol = new QuatelinSdkProtocol();
                // Holds the actuation last sent to each hand, starting as copies of the null
                // actuation. It is resent on every pass while that hand's queue is empty.
                byte[][] lastActuation = { (byte[])ActuationCommons.nullActPacket.Clone(), (byte[])ActuationCommons.nullActPacket.Clone() };

                while (true)
                {
                    // the pass after the last client line still hands in the bracelets' answers to it
                    bool lastPass = inputEnded && clientLines.IsEmpty;
                    // Answers are handed in before new client lines are sent, and lastPass is
                    // taken before that. So answers produced during the previous pass are still
                    // delivered on the final pass.
                    for (int deviceID = 0; deviceID < bracelets.Length; deviceID++)
                    {
                        while (bracelets[deviceID].TryTakeAnswer(out byte[] answer))
                            middleware.ResponseEvents.OnResponseReceived(new ResponseEvents.ResponseReceivedEventArgs(answer, deviceID));
                    }
                    if (lastPass)
                        break;

                    // Each input line is sent whole, so one line can hold several messages
                    // separated by '~'.
                    while (clientLines.TryDequeue(out string line))
                        middleware.SendFromSDKToMiddleware(Encoding.ASCII.GetBytes(line));

                    for (int deviceID = 0; deviceID < bracelets.Length; deviceID++)
                    {
                        // Only bracelets that have been switched to running are polled for
                        // tracking.
                        if (!bracelets[deviceID].Running)
                            continue;
                        HAND_SIDE handSide = (deviceID == 0 ? ActuationCommons.firstTouchDIVER : ActuationCommons.secondTouchDIVER).handSide;
                        // The actuation queue is chosen by hand side, not by device ID: a right
                        // hand reads queueFirst and any other hand reads queueSecond.
                        LinkedList<byte[]> queue = handSide == HAND_SIDE.RIGHT ? ActuationCommons.queueFirst : ActuationCommons.queueSecond;
                        lock (queue)
                        {
                            if (queue.Count > 0)
                            {
                                // At most one queued actuation is used per bracelet per pass. A
                                // copy is kept so it can be resent.
                                lastActuation[(int)handSide] = (byte[])queue.First.Value.Clone();
                                queue.RemoveFirst();
                            }
                        }
                        bracelets[deviceID].Receive(quatelinSdkProtocol.RequestActAndTrackData(lastActuation[(int)handSide]));
                    }

                    // The 20 ms pause keeps the loop to about 50 passes a second at most.
                    Thread.Sleep(20);
                }
            });
            loop.Start();

            string input;
            // ReadLine gives null at the end of input, such as when the client closes standard
            // input. Only then can the loop take its last pass.
            while ((input = Console.In.ReadLine()) != null)
                clientLines.Enqueue(input);
            inputEnded = true;
            // Waits for the loop's final pass, so the disconnections below come after every answer
            // has been handed in.
            loop.Join();

            // Every bracelet is announced as disconnected before exit, which leaves the middleware
            // idle.
            for (int deviceID = 0; deviceID < bracelets.Length; deviceID++)
                middleware.DeviceInfoReady(new Communication.DeviceInfoEventArgs(false, deviceID, (int)bracelets[deviceID].Settings.HandSide));
            return 0;
        }
    }
}
