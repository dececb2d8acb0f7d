/*
 * Sits between the app and the Bluetooth manager for the fiscal printer: it connects to the saved
 * device, runs timed scans, and turns the manager's connect and disconnect callbacks into its own
 * events. Init has to run before a connection is handled, because it is what hooks this object's
 * handlers onto the manager. When a connection opens, a FiscalPrinterDaisy is built for the
 * connected device and receives all incoming data. When the connection closes, the printer field
 * is cleared. The scan flag is polled every frame so that the scan events fire once per change.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Events;

namespace Ivy
{
    [Singleton]
    public class FiscalMobile : MonoBehaviour
    {
        [Singleton] public BluetoothManager bluetoothManager;
        [Singleton] public DeviceManager deviceManager;
        [Singleton] public Settings settings;

        public UnityEvent OnConnect = new UnityEvent();
        public UnityEvent OnDisconnect = new UnityEvent();
        public UnityEvent OnStartScan = new UnityEvent();
        public UnityEvent OnStopScan = new UnityEvent();

        public FiscalPrinter printer;

        public List<BluetoothDevice> Devices
        {
            get
            {
                return bluetoothManager.GetDevices();
            }
        }

        private void Start()
        {
            // DistinctUntilChanged passes only transitions of the scanning flag, so each start or
            // stop event fires once rather than every frame. AddTo ends the subscription when this
            // object is destroyed.
            Observable.EveryUpdate ().Select(_ => bluetoothManager.scanning).DistinctUntilChanged ().Subscribe (x => {
                if(x) {
                    OnStartScan.Invoke ();
                } else {
                    OnStopScan.Invoke ();
                }
            }).AddTo (this);
        }

        #region Device Interaction
        public void Init ()
        {
            string name = deviceManager.data.fiscalInfo.name;
            string mac = deviceManager.data.fiscalInfo.mac;

            // Listeners are cleared before they are added, so calling Init more than once does not
            // stack duplicate handlers.
            bluetoothManager.OnConnect.RemoveAllListeners ();
            bluetoothManager.OnDisconnect.RemoveAllListeners ();

            bluetoothManager.OnConnect.AddListener (OnPrinterConnect);
            bluetoothManager.OnDisconnect.AddListener (OnPrinterDisconnect);

            // A null or empty stored MAC means no printer has been saved, so Init only wires the
            // listeners.
            if (!string.IsNullOrEmpty (mac)) {
                Connect (new BluetoothDevice (name, mac, true));
            }
        }

        public void Connect (BluetoothDevice device)
        {
            if (device == null) return;

            if (bluetoothManager.scanning) {
                StopScan ();
            }

            bluetoothManager.Connect (device);
        }

        public void Disconnect ()
        {
            // printer is null when nothing is connected. When it exists, its pending commands are
            // dropped before the link closes.
            if (printer != null) {
                printer.ClearQueue ();
            }
            bluetoothManager.Disconnect ();
        }
        #endregion

        #region Scan
        public void StartScan ()
        {
            bluetoothManager.StopScan ();
            bluetoothManager.StartScan ();
            // The scan always ends itself after 10 seconds. The StopScan just above resets any
            // scan already running and cancels its pending timed stop.
            bluetoothManager.Invoke ("StopScan", 10);
        }

        public void StopScan ()
        {
            bluetoothManager.StopScan ();
        }
        #endregion

        #region Listeners 
        protected void OnPrinterConnect ()
        {
            // The work waits one frame. The new printer then replaces every data-receive listener,
            // so incoming bytes reach only this printer. OnConnect subscribers run after printer
            // is set and can use it.
            Observable.NextFrame ().Subscribe (_ => {
				printer = new FiscalPrinterDaisy (bluetoothManager, bluetoothManager.device);
				bluetoothManager.OnDataReceive.RemoveAllListeners ();
				bluetoothManager.OnDataReceive.AddListener (printer.OnDataReceive);

				OnConnect.Invoke ();
			});
        }

        protected void OnPrinterDisconnect ()
        {
            Observable.NextFrame().Subscribe(_ => { 
                // OnDisconnect subscribers still see the old printer, because it is cleared only
                // after they run.
                OnDisconnect.Invoke ();

				printer = null;
			});
        }

        private void OnDisable ()
        {
            // Disabling the component closes the connection.
            Disconnect ();
        }
        #endregion
    }
}
