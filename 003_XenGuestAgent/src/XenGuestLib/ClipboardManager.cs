using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace XenGuestLib
{
    /// <summary>
    /// Keeps the deprivileged clipboard client running in the user's session, unless clipboard
    /// sync is disabled, and relays text between the host and the client's pipe.
    /// </summary>
    public class ClipboardManager
    {
        private readonly XenStore store;
        private bool disabled;
        private nint client;
        private NamedPipeServerStream pipe;

        public ClipboardManager(XenStore store)
        {
            this.store = store;
        }

        public void Run()
        {
            // A missing key or value reads as 0, so clipboard sync stays on unless the value is
            // nonzero.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(XenTools.XenVersions.BaseRegKey + XenTools.XenVersions.XenGuestAgentSubKey))
                disabled = Convert.ToInt32(key?.GetValue(XenTools.XenVersions.DisableClipboardValName) ?? 0) != 0;
            if (!disabled)
            {
                store.Watch("data/set_clipboard", (sender, args) => Send());
                new Thread(Relay) { IsBackground = true }.Start();
            }
            // Covers a user already logged on at the console when the service starts. Start itself
            // returns early when sync is disabled or there is no console session.
            Start(Kernel32.WTSGetActiveConsoleSessionId());
        }

        public void HandleSessionChange(SessionChangeReason reason, uint session)
        {
            if (reason == SessionChangeReason.SessionLogon || reason == SessionChangeReason.ConsoleConnect || reason == SessionChangeReason.RemoteConnect)
                Start(session);
            else if (reason == SessionChangeReason.SessionLogoff || reason == SessionChangeReason.ConsoleDisconnect || reason == SessionChangeReason.RemoteDisconnect)
                Stop();
        }

        private void Start(uint session)
        {
            if (disabled || session == Kernel32.NoConsoleSession)
                return;
            // Only one client runs at a time, so a new logon or connect replaces the previous
            // client.
            Stop();
            string path = Path.Combine(Feature.AgentFolder, XenTools.XenVersions.XenDPrivFileName);
            Advapi32.StartupInfo startup = new Advapi32.StartupInfo { Desktop = @"winsta0\default" };
            // Size must hold the marshalled struct size, so it can only be set once the struct
            // exists.
            startup.Size = Marshal.SizeOf(startup);
            if (Advapi32.WTSQueryUserToken(session, out nint token) &&
                Advapi32.CreateProcessAsUser(token, path, null, 0, 0, false, 0, 0, Feature.AgentFolder, ref startup, out Advapi32.ProcessInformation process))
            {
                // The process handle is kept so Stop can terminate the client. The thread handle
                // is never used, so it is closed at once.
                client = process.Process;
                Kernel32.CloseHandle(process.Thread);
            }
            else
            {
                Trace.WriteLine("Unable to start " + path + " in session " + session + ": Win32 error " + Marshal.GetLastWin32Error());
            }
            Kernel32.CloseHandle(token);
        }

        private void Relay()
        {
            while (true)
            {
                // Serves one client at a time. After each disconnect the pipe is disposed and a
                // fresh one waits.
                using (pipe = new NamedPipeServerStream(XenTools.XenVersions.XenService))
                {
                    pipe.WaitForConnection();
                    // Delivers host text that arrived while no client was connected.
                    Send();
                    try
                    {
                        // Reads length-prefixed strings until the client goes away.
                        // EndOfStreamException is an IOException, so a disconnect ends the loop.
                        for (BinaryReader reader = new BinaryReader(pipe); ; )
                            store.Write("data/report_clipboard", reader.ReadString());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private void Send()
        {
            string text = store.Read("data/set_clipboard");
            try
            {
                if (text != null && pipe?.IsConnected == true)
                {
                    new BinaryWriter(pipe).Write(text);
                    // The text is removed only after it is written, so it stays pending until a
                    // client is connected.
                    store.Remove("data/set_clipboard");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Clipboard: " + e.Message);
            }
        }

        private void Stop()
        {
            if (client != 0)
                Kernel32.TerminateProcess(client, 0);
            Kernel32.CloseHandle(client);
            client = 0;
        }
    }
}
