// Stand-in for the device's Bluetooth radio (a native SPP plugin in the real app): discovery of the printers in range and serial links to them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Devices
{
    /// <summary>
    /// An open serial (SPP) link to one device.
    /// </summary>
    public interface IConnection
    {
        /// <summary>Sends the bytes to the device.</summary>
        void Send(byte[] data);

        /// <summary>Closes the link. The onClosed callback given to Connect is not called for it.</summary>
        void Close();
    }

    /// <summary>
    /// The radio and the devices in its range. By default one Daisy printer is in range
    /// (serial DY448967, FM 36607003, of the country DefaultCountry, named "DAISY FX1200", MAC
    /// 00:13:7B:44:89:67); it is made anew, with the memory kept in that folder, whenever
    /// persistentDataPath or DefaultCountry changes. A test
    /// adds others with Add, takes them away with Remove or Clear (the list then stays as the test
    /// left it), and gets back to one default printer with Reset.
    /// </summary>
    public static class BluetoothRadio
    {
        private static readonly object gate = new object();
        private static List<DaisyPrinter> printers;
        private static string defaultFolder;
        private static string defaultCountry;

        /// <summary>"bg" or "ro": the firmware of the default printer (the start sets its region).</summary>
        public static string DefaultCountry = "bg";

        static BluetoothRadio()
        {
            // The app asks for code page 1251 (FiscalPrinter.SetEncoding), which .NET has only
            // through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>The printers in range, in the order they answer a discovery.</summary>
        public static List<DaisyPrinter> Printers
        {
            get
            {
                lock (gate)
                {
                    return new List<DaisyPrinter>(InRange());
                }
            }
        }

        private static List<DaisyPrinter> InRange()
        {
            // The default printer belongs to the data folder: made on first use (so it reads its
            // memory from the persistentDataPath the start program has set by then) and made
            // again when the folder changes, until a test changes the list itself.
            if (printers == null || (defaultFolder != null && (defaultFolder != Application.persistentDataPath || defaultCountry != DefaultCountry)))
            {
                MakeDefault();
            }
            return printers;
        }

        // One new default printer of the data folder and country, the old ones forgotten.
        private static void MakeDefault()
        {
            printers?.ForEach(p => p.Forget());
            printers = new List<DaisyPrinter> { new DaisyPrinter(country: DefaultCountry) };
            defaultFolder = Application.persistentDataPath;
            defaultCountry = DefaultCountry;
        }

        /// <summary>The first printer in range (the default one unless a test changed the list), or null.</summary>
        public static DaisyPrinter Default
        {
            get
            {
                List<DaisyPrinter> list = Printers;
                return list.Count > 0 ? list[0] : null;
            }
        }

        /// <summary>Brings a printer into range; one with the same address is replaced.</summary>
        public static void Add(DaisyPrinter printer)
        {
            if (printer == null)
            {
                throw new ArgumentNullException(nameof(printer));
            }
            lock (gate)
            {
                InRange().RemoveAll(p => SameAddress(p.Address, printer.Address));
                defaultFolder = null;
                printers.Add(printer);
            }
        }

        /// <summary>Takes a printer out of range; its open link, if any, drops.</summary>
        public static void Remove(DaisyPrinter printer)
        {
            lock (gate)
            {
                InRange().Remove(printer);
                defaultFolder = null;
            }
            printer?.Disconnect();
        }

        /// <summary>Takes every printer out of range.</summary>
        public static void Clear()
        {
            foreach (DaisyPrinter printer in Printers)
            {
                Remove(printer);
            }
        }

        /// <summary>
        /// Back to one new default printer that follows the data folder again (for a test's set-up:
        /// open links are closed without calling their onClosed, as their app is gone). It reads
        /// printer_DY448967.json from the current persistentDataPath when there is one (its
        /// FactoryReset gives a blank printer).
        /// </summary>
        public static DaisyPrinter Reset()
        {
            lock (gate)
            {
                MakeDefault();
                return printers[0];
            }
        }

        /// <summary>The printers in range that answer a discovery (name and MAC address).</summary>
        public static List<(string name, string address)> Discover()
        {
            var found = new List<(string name, string address)>();
            foreach (DaisyPrinter printer in Printers)
            {
                if (printer.Discoverable)
                {
                    found.Add((printer.Name, printer.Address));
                }
            }
            return found;
        }

        /// <summary>
        /// Opens a link to the device with this address, or returns null when none answers.
        /// onData gets each chunk of bytes the device sends and onClosed is called once when the
        /// device drops the link; both are called on the player loop (Player.Post).
        /// A printer keeps one link: a new one replaces the old, which is dropped.
        /// </summary>
        public static IConnection Connect(string address, Action<byte[]> onData, Action onClosed)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            DaisyPrinter printer = Printers.Find(p => SameAddress(p.Address, address));
            if (printer == null)
            {
                return null;
            }
            var link = new Link(printer, onData, onClosed);
            printer.Attach(link);
            return link;
        }

        private static bool SameAddress(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One SPP link: bytes sent go to the printer at once, bytes from it arrive on the loop.</summary>
        internal sealed class Link : IConnection
        {
            private readonly DaisyPrinter printer;
            private readonly Action<byte[]> onData;
            private readonly Action onClosed;
            private volatile bool closed;

            internal Link(DaisyPrinter printer, Action<byte[]> onData, Action onClosed)
            {
                this.printer = printer;
                this.onData = onData;
                this.onClosed = onClosed;
            }

            internal bool IsOpen => !closed;

            public void Send(byte[] data)
            {
                if (closed || data == null || data.Length == 0)
                {
                    return;
                }
                printer.Receive(this, data);
            }

            public void Close()
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                printer.Detach(this);
            }

            /// <summary>Delivers one chunk on the next frame, unless the link is closed by then.</summary>
            internal void Deliver(byte[] chunk)
            {
                Player.Post(() =>
                {
                    if (!closed)
                    {
                        onData?.Invoke(chunk);
                    }
                });
            }

            /// <summary>The device drops the link: onClosed runs on the next frame.</summary>
            internal void Drop()
            {
                if (closed)
                {
                    return;
                }
                closed = true;
                Player.Post(() => onClosed?.Invoke());
            }
        }
    }
}
