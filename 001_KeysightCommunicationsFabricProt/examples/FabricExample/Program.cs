/*
 * Parses leading "--name value" option pairs, connects the local communication manager to a node
 * with those options, and then runs one command. subscribe prints each message on a topic, and
 * publish sends a JSON map twice a second. serve answers calls to a named service, and call makes
 * one request and exits with its result. The other commands keep the connection open until stdin
 * yields a line or ends, then close it.
 */
using System;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.CommunicationsFabric.Examples
{
    /// <summary>
    /// Connects to a fabric node, then subscribes, publishes, serves or calls as the command line says.
    /// Usage: FabricExample [--node tcp://127.0.0.1:8766] [--id NAME] [--securityType l|L|s]
    ///            [--authType s --user U --pw P] [--logintoken T --kfJsonSvrUrl URL] COMMAND
    /// COMMAND: subscribe TOPIC | publish TOPIC JSON | serve SERVICE | call NODE SERVICE OPID JSON
    /// (NODE is a node id, or &lt;service&gt; to find the service through the directory).
    /// All but call run until a line or end of input arrives on stdin.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string node = null, id = null;
            var options = new ArgMap();
            int i = 0;
            // Options are read two at a time and stop at the first argument not starting with
            // "--", or at one with no value after it; that argument is the command, e.g. "--id a
            // publish t {}" gives command "publish" at i = 2.
            for (; i + 1 < args.Length && args[i].StartsWith("--", StringComparison.Ordinal); i += 2) {
                string name = args[i].Substring(2);
                if (name == "node")
                    node = args[i + 1];
                else if (name == "id")
                    id = args[i + 1];
                else
                    options[name] = args[i + 1];
            }
            // No argument is left for the command, so usage is printed and the exit code is 2.
            if (i >= args.Length) {
                Console.Error.WriteLine("Usage: FabricExample [--node tcp://127.0.0.1:8766] [--id NAME] [--securityType l|L|s] "
                                        + "[--authType s --user U --pw P] [--logintoken T --kfJsonSvrUrl URL] "
                                        + "subscribe TOPIC | publish TOPIC JSON | serve SERVICE | call NODE SERVICE OPID JSON");
                return 2;
            }
            string command = args[i];
            ICommunicationManager cm = CommunicationManager.CreateWithFixedId(id);
            Console.WriteLine("node " + cm.LocalNodeId);
            // Subscribed before connecting, so the status changes of the first connect attempt are
            // printed too.
            RemoteConnection.OnConnectionStatusChanged += (s, e) =>
                Console.WriteLine("status " + e.Status + (e.ErrorCode != DisconnectError.None ? " " + e.ErrorCode : ""));
            try {
                // Waits up to 15 s for the connection; a timeout ends the program with exit code
                // 1.
                RemoteConnection.EstablishAndWait(15000, node, cm, options);
            } catch (TimeoutException e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            switch (command) {
            case "subscribe":
                cm.AddSubscriber(args[i + 1], (topic, payload) => Console.WriteLine("got " + topic + " " + Json.Encode(payload)));
                break;
            case "publish":
                // A background thread does not keep the process alive once Main returns; the JSON
                // is decoded again on each 500 ms round.
                new Thread(() => {
                    while (true) {
                        cm.Publish(args[i + 1], (ArgMap)Json.DecodeToMap(args[i + 2]));
                        Console.WriteLine("published");
                        Thread.Sleep(500);
                    }
                }) { IsBackground = true }.Start();
                break;
            case "serve":
                var service = new MService(args[i + 1], null, cm);
                service.ServiceCalledCallback = p => {
                    Console.WriteLine("called " + p.OperationId + " " + Json.Encode(p.Payload));
                    // Operation id "fail" answers with an error message instead of a map, which
                    // exercises the caller's error path.
                    if (p.OperationId == "fail") {
                        p.ResponseCallback(null, "failed as asked");
                    } else {
                        var answer = new ArgMap();
                        answer["answer"] = p.ServiceName + " at " + cm.LocalNodeId;
                        answer["got"] = p.Payload;
                        p.ResponseCallback(answer);
                    }
                };
                service.Start();
                break;
            case "call":
                int exitCode = 1;
                try {
                    // Waits at most 30 s for the answer; the exit code is 0 only when an answer
                    // arrives and 1 for any error.
                    ArgMap answer = cm.CallWait(args[i + 1], args[i + 2], args[i + 3], (ArgMap)Json.DecodeToMap(args[i + 4]), 30000);
                    Console.WriteLine("answer " + Json.Encode(answer));
                    exitCode = 0;
                } catch (MessageException ex) {
                    // Fabric errors print their message error code; any other exception prints its
                    // type name.
                    Console.WriteLine("error " + ex.MessageErrorCode + " " + ex.Message);
                } catch (Exception ex) {
                    Console.WriteLine("error " + ex.GetType().Name + " " + ex.Message);
                }
                RemoteConnection.Close();
                return exitCode;
            }
            Console.WriteLine("running; press Enter to stop");
            // Returns on a line or at end of input.
            Console.ReadLine();
            RemoteConnection.Close();
            return 0;
        }
    }
}
