/*
 * Opens the first device found by enumeration, then runs the store commands given on the command
 * line from left to right. Each command word uses the arguments after it, which it takes by
 * advancing the loop index. Command words it does not recognise are skipped without any message.
 * "watch" commands only collect watches; they start after every other command has run, on a thread
 * bound to the same device. The program exits with 1 when no device is found, otherwise 0.
 */
using System;
using System.Collections.Generic;
using XenIfaceLib;

namespace XenStore
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (XenIfaceDeviceList dlist = new XenIfaceDeviceList())
            {
                // Open a connection to the device
                dlist.OpenDevice = true;

                // Enumerate the devices
                dlist.Enumerate();
 
                // Get the first device in the list as a concrete device
                XenIfaceDevice device = dlist.First as XenIfaceDevice;

                // The as cast yields null both when First is null and when it is not a
                // XenIfaceDevice.
                if (device == null)
                {
                    Console.WriteLine("XenIface not found");
                    return 1;
                }

                // The watch list is created before the arguments are parsed so that each "watch"
                // command can add to it.
                using (XenIfaceWatchList wlist = new XenIfaceWatchList(-1))
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (string.Compare(args[i],"read",true) == 0)
                        {
                            // ++i consumes the key argument, so it is never read as a command; for
                            // args {"write","a","1","read","a"} the write uses indices 1 and 2,
                            // and the loop resumes at 3.
                            string name = StripPrefix(GetString(args, ++i));
                            StoreRead(device, name);
                        }
                        else if (string.Compare(args[i], "write", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            // If the data argument is missing, GetString supplies "" and an empty
                            // value is written.
                            string data = GetString(args, ++i);
                            StoreWrite(device, name, data);
                        }
                        else if ((string.Compare(args[i], "remove", true) == 0) ||
                            (string.Compare(args[i], "rm", true) == 0))
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreRemove(device, name);
                        }
                        else if ((string.Compare(args[i], "list", true) == 0) ||
                            (string.Compare(args[i], "ls", true) == 0))
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreList(device, name, false);
                        }
                        else if ((string.Compare(args[i], "dir", true) == 0) ||
                            (string.Compare(args[i], "directory", true) == 0))
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            StoreList(device, name, true);
                        }
                        else if (string.Compare(args[i], "watch", true) == 0)
                        {
                            string name = StripPrefix(GetString(args, ++i));
                            wlist.Add(new XenIfaceWatch(name, OnWatchEvent)); 
                        }
                    }

                    // Watching runs only after every read, write, remove and list has finished, so
                    // their output comes first.
                    if (wlist.Count > 0)
                    {
                        // 60 * 1000 = 60000, the value in the unit of Timeout.
                        wlist.Timeout = 60 * 1000; // Once per minute
                        wlist.StopOnTimeout = true;
                        wlist.Device = device;
                        wlist.WatchThread();
                    }
                }
            }

            return 0;
        }

        private static void StoreRead(XenIfaceDevice device, string name)
        {
            string value = device.Read(name);
            Console.WriteLine(value);
        }

        private static void StoreWrite(XenIfaceDevice device, string name, string data)
        {
            device.Write(name, data);
        }

        private static void StoreRemove(XenIfaceDevice device, string name)
        {
            device.Remove(name);
        }

        /// <summary>
        /// Non-recursive mode prints one "name/child" line per entry. Recursive mode reads each
        /// child's value and then descends depth-first. For example, with a → b → c it prints "a/b
        /// = …" before "a/b/c = …". Recursion ends at a child whose List result is empty.
        /// </summary>
        private static void StoreList(XenIfaceDevice device, string name, bool recurse)
        {
            string[] dirs = device.List(name);
            foreach (string dir in dirs)
            {
                if (recurse)
                {
                    string value = device.Read(name + "/" + dir);
                    Console.WriteLine(name + "/" + dir + " = " + value);
                    StoreList(device, name + "/" + dir, true);
                }
                else
                {
                    Console.WriteLine(name + "/" + dir);
                }
            }
        }

        /// <summary>
        /// Returns "" past the end of args, so a trailing command word with no operand runs against
        /// an empty name instead of throwing.
        /// </summary>
        private static string GetString(string[] args, int index)
        {
            if (index >= args.Length)
                return "";

            return args[index];
        }

        /// <summary>
        /// Only a leading "~/" is removed: "~/x/y" becomes "x/y", while "x/~/y" and "~" are
        /// returned unchanged.
        /// </summary>
        private static string StripPrefix(string name)
        {
            if (name.StartsWith("~/"))
                return name.Substring(2);

            return name;
        }

        /// <summary>
        /// Reads the current value again through the device carried in the event args and prints it
        /// as "name:value".
        /// </summary>
        private static void OnWatchEvent(object sender, XenIfaceWatchEventArgs args)
        {
            string value = args.Device.Read(args.Name);
            Console.WriteLine(args.Name + ":" + value);
        }
    }
}
