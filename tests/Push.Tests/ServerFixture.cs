/*
 * Provides the push server fixture shared by the test classes, plus two helpers for waiting on
 * other threads. ServerFixture loads pushserver.json from the test output folder and starts the
 * server on a port picked at start. Inbox queues every message a ClientMessageManager hands to its
 * registered callbacks, so a test can block for the next one of a given type. Wait polls a
 * condition until it holds or time runs out.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Push.Client;
using Push.Client.Messaging.ServerMessages;

namespace Push.Tests
{
    /// <summary>
    /// The stand-in push server on a free loopback port, with the settings file it ships with.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string BrokerId = "1001";
        public const string Version = "2.0";

        public ServerFixture()
        {
            Server = new PushServer.PushServer(PushServer.Settings.Load(Path.Combine(AppContext.BaseDirectory, "pushserver.json")));
            Port = Server.Start(0);
        }

        public PushServer.PushServer Server { get; private set; }
        public int Port { get; private set; }
        /// <summary>
        /// The dpt address built from the bound port, used by tests that connect through
        /// ClientConnection.
        /// </summary>
        public string Uri { get { return "dpt://127.0.0.1:" + Port + "/"; } }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// Collects the messages handed to the callbacks registered for some kinds.
    /// </summary>
    public sealed class Inbox
    {
        private readonly BlockingCollection<MessageBase> messages = new BlockingCollection<MessageBase>();

        public void Listen(ClientMessageManager manager, params MessageType[] kinds)
        {
            foreach (var kind in kinds)
            {
                // Each kind's callback adds straight into the blocking queue, so messages keep
                // their arrival order across kinds.
                manager.RegisterCallBack(kind, messages.Add);
            }
        }

        public T Next<T>(int timeoutMs = 5000) where T : MessageBase
        {
            MessageBase message;
            // Takes messages in arrival order and throws away any that are not T until one
            // matches. The timeout applies to each take, so a steady stream of other messages can
            // keep it waiting past timeoutMs.
            while (messages.TryTake(out message, timeoutMs))
            {
                if (message is T)
                {
                    return (T)message;
                }
            }
            throw new TimeoutException("No " + typeof(T).Name + " arrived");
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is checked before the first sleep, so one that is already true returns
            // at once; otherwise it is rechecked every 20 ms until the deadline passes.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
