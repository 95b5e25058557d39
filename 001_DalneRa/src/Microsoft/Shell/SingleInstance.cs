/*
 * Keeps one running copy per user name. The first caller of InitializeAsFirstInstance owns a named
 * mutex and listens on a named pipe. Any later caller writes its command line to that pipe and
 * returns false. The listener reads lines until the writer closes, opens a fresh pipe, then passes
 * the lines to SignalExternalCommandLineArgs on the UI dispatcher. Cleanup releases the mutex and
 * clears m_Channel, so a connection that completes afterwards does not start listening again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell
{
    /// <summary>
    /// Lets one copy of the application run per user. The first copy claims a named mutex and
    /// listens on a named pipe of the same name; a later copy sends its arguments there, one a line.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const int kConnectTimeoutMs = 5000;

        private static Mutex m_SingleInstanceMutex;
        private static NamedPipeServerStream m_Channel;
        private static string m_ChannelName;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // Appending the user name scopes both the mutex and the pipe to the account. For
            // example, name "X" and user "user1" give "Xuser1".
            m_ChannelName = uniqueName + Environment.UserName;
            bool bFirstInstance;
            // Passing true asks for initial ownership. bFirstInstance reports whether the mutex
            // was newly created, and that decides the role.
            m_SingleInstanceMutex = new Mutex(true, m_ChannelName, out bFirstInstance);
            if (bFirstInstance)
            {
                Listen();
                return true;
            }

            string[] args = NativeMethods.CommandLineToArgvW(Environment.CommandLine);
            using (var client = new NamedPipeClientStream(".", m_ChannelName, PipeDirection.Out))
            {
                // Waits up to five seconds for the first copy's pipe. If the pipe never becomes
                // available, Connect throws and nothing is sent.
                client.Connect(kConnectTimeoutMs);
                // Disposing the writer flushes the lines and closes the pipe, which ends the
                // reader's loop in the first copy.
                using (var writer = new StreamWriter(client))
                {
                    foreach (string arg in args)
                    {
                        writer.WriteLine(arg);
                    }
                }
            }
            return false;
        }

        public static void Cleanup()
        {
            if (m_SingleInstanceMutex != null)
            {
                m_SingleInstanceMutex.ReleaseMutex();
                m_SingleInstanceMutex.Close();
                m_SingleInstanceMutex = null;
            }
            // Exchange takes and clears the pipe in one step. OnConnection's CompareExchange then
            // sees no match and does not start another listener.
            NamedPipeServerStream channel = Interlocked.Exchange(ref m_Channel, null);
            if (channel != null)
            {
                channel.Dispose();
            }
        }

        private static void Listen()
        {
            // Allows a single server instance with asynchronous options, so one client is served
            // per pipe object and the wait completes on a pool thread.
            var channel = new NamedPipeServerStream(m_ChannelName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            m_Channel = channel;
            channel.BeginWaitForConnection(OnConnection, channel);
        }

        private static void OnConnection(IAsyncResult result)
        {
            // The pipe comes from the async state rather than from m_Channel, because m_Channel
            // may already hold a newer pipe or null.
            var channel = (NamedPipeServerStream)result.AsyncState;
            var args = new List<string>();
            try
            {
                channel.EndWaitForConnection(result);
                using (var reader = new StreamReader(channel))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        args.Add(line);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Cleanup closed the channel.
                return;
            }

            // The pipe serves one copy at a time, so a fresh one waits for the next, unless
            // Cleanup has run meanwhile.
            if (Interlocked.CompareExchange(ref m_Channel, null, channel) == channel)
            {
                Listen();
            }

            // When there is no current Application the arguments are dropped. Otherwise they are
            // marshalled to the UI thread.
            Application application = Application.Current;
            if (application != null)
            {
                application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
            }
        }
    }
}
