/*
 * Unity screen for pairing with and watching a Bluetooth fiscal printer. Init subscribes to the
 * connect, disconnect and scan events of fiscal. The screen then shows either the device list,
 * rebuilt every second while scanning, or the info panel, redrawn every second, depending on
 * whether fiscal.printer is set. On connect it runs the printer check; on success it stores the
 * serial in Cloud, sets the "bg" encoding, checks the sales status and checks the clock, and on
 * failure it disconnects. When the printer clock differs from the device by more than 120 seconds,
 * this screen is brought up over the register and reports screens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Ivy {
	[SingletonAttribute] public class FiscalPrinterScreen: Screen {
		[SingletonAttribute] public FiscalMobile fiscal;
		[SingletonAttribute] public DeviceManager deviceManager;
		[SingletonAttribute] public FiscalPrinterInfo fiscalPrinterInfo;
		[SingletonAttribute] public FiscalPrinterSync fiscalPrinterSync;
		[SingletonAttribute] public RegisterScreen registerScreen;
		[SingletonAttribute] public FiscalReportsScreen reportsScreen; 
		[SingletonAttribute] public DashboardScreen dashboardScreen; 
		
		public List listDevices;
		public GameObject panelInfo;
		public TextMeshProUGUI labelInfo;
		public GameObject buttonRefresh;
		public GameObject buttonReconnect;
		public GameObject buttonSetDeviceTime;
		public GameObject buttonSetPayments;
		public TextMeshProUGUI labelTextReport; 
		public Transform buttonsParent; 

		/// <summary>
		/// Filtered copy of the printer's last reported flags, shown in red in the info text and
		/// cleared on disconnect.
		/// </summary>
		protected List<FiscalPrinter.ErrorFlags> lastFiscalErrorFlags = new List<FiscalPrinter.ErrorFlags>();
		protected bool scanning;
		protected bool connecting;
		protected float lastRefresh;
		/// <summary>
		/// Reused builder; GetInfo clears it on every call.
		/// </summary>
		protected StringBuilder infoString = new StringBuilder(); 

		void OnEnable() {
			if (fiscal.printer != null) {
				ShowInfo();
			} else {
				ShowList();
			}
		}

		/// <summary>
		/// Removing all listeners first keeps repeated Init calls from adding duplicate handlers,
		/// but it also drops listeners added by other code.
		/// </summary>
		public void Init() {
			fiscal.OnConnect.RemoveAllListeners();
			fiscal.OnDisconnect.RemoveAllListeners();
			fiscal.OnStartScan.RemoveAllListeners();
			fiscal.OnStopScan.RemoveAllListeners();
			fiscal.OnConnect.AddListener(OnConnect);
			fiscal.OnDisconnect.AddListener(OnDisconnect);
			fiscal.OnStartScan.AddListener(OnStartScan);
			fiscal.OnStopScan.AddListener(OnStopScan);
		}

		protected void OnConnect() {
			// Stops the pending connect timeout so it cannot disconnect a printer that did
			// connect.
			CancelInvoke("OnConnectTimeout");
			for (int i = 0; i < buttonsParent.childCount; i++) {
				buttonsParent.GetChild(i).gameObject.SetActive(true);
			}
			
			buttonReconnect.SetActive(false); 

			// Removing before adding keeps one OnError listener across reconnects.
			fiscal.printer.onError.RemoveListener(OnError);
			fiscal.printer.onError.AddListener(OnError);

			ShowInfo();

			Veil.ShowMessage("Initializing...", 6);
			dashboardScreen.Refresh(); 
			fiscalPrinterInfo.Check(fiscal.printer, (success) => {
				RefreshInfo();
				if (success) {
					Veil.Hide();

					Cloud.printerSerial = fiscal.printer.info.serial; 

					if (Cloud.region.Equals("bg")) {
						fiscal.printer.SetEncoding(1251); 
					}
					// The journal is read only from the printer this device is locked to, in its encoding.
					fiscal.printer.CheckSalesStatus();
					// The clock read before the check went into the info the check replaced.
					CheckPrinterTime();

					RefreshInfo();
				} else {
					fiscal.Disconnect(); 
				}
			});
		} 

		public void Sync() {
			if (fiscal.printer == null) {
				Veil.ShowMessage("Not connected to fiscal printer!", 3);
				return;
			}
			Veil.ShowMessage("Synchronizing items", 10);
			fiscalPrinterSync.Sync((success) => {
			}, false);
		}

		public void SyncPayments() {
			fiscalPrinterInfo.GetPaymentMethods(null);
			fiscalPrinterInfo.SetPaymentMethods((success) => {
				if (success) {
					Veil.ShowMessage("Done!", 3);	
				}
				
				RefreshInfo(); 
			});
		}

		protected void RefreshInfo() {
			labelInfo.text = GetInfo(false).ToString(); 
		}

		/// <summary>
		/// shortInfo defaults to true; RefreshInfo asks for the long form with serial and both
		/// clocks. The printer time is rebuilt as now minus timeDiff: with timeDiff 300 it shows
		/// five minutes behind the device and adds the red warning, since 300 exceeds 120.
		/// </summary>
		public DashboardScreen.Info GetInfo(bool shortInfo = true) {
			DashboardScreen.Info info = new DashboardScreen.Info();
			
			if (fiscal.printer != null) {
				info.title = $"<size=120%><b>{deviceManager.data.fiscalInfo.name}</b></size>\n({deviceManager.data.fiscalInfo.mac})";
				
				infoString.Clear(); 
				if (!shortInfo && fiscal.printer != null && !string.IsNullOrEmpty(fiscal.printer.info.serial)) {
					infoString.AppendLine($"{Dictionary.Translate("Serial No")}:<pos=250>{fiscal.printer.info.serial}</pos>");
				}

				if (!shortInfo && fiscal.printer != null) {
					infoString.AppendLine($"<width=190>{Dictionary.Translate("Device Time")}:</width><pos=250>{DateTime.Now:dd-MM-yy HH:mm}</pos>");
					infoString.AppendLine($"{Dictionary.Translate("Printer Time")}:<pos=250>{DateTime.Now.AddSeconds(-fiscal.printer.info.timeDiff):dd-MM-yy HH:mm}</pos>");
				}

				if (fiscal.printer != null && Mathf.Abs(fiscal.printer.info.timeDiff) > 120) {
					infoString.AppendLine($"<color=#FF0000>{Dictionary.Translate("Time is not synchronized")}</color>\n");
				}
			
				if (lastFiscalErrorFlags.Count > 0) {
					foreach (FiscalPrinter.ErrorFlags errorFlag in lastFiscalErrorFlags) {
						infoString.AppendLine($"<color=#FF0000>{Dictionary.Translate(errorFlag.ToString())}</color>\n");
					}
				}

				info.text = infoString.ToString();
			} else {
				info.title = $"<color=#FF0000>{Dictionary.Translate("Not connected to fiscal printer!")}</color>"; 
			}

			// Also toggles the payments button as a side effect: hidden with no printer, once
			// payments are synced, or in region "ro".
			if (fiscal.printer == null || fiscal.printer.info.paymentsSynced || Cloud.region.Equals("ro")) {
				buttonSetPayments.SetActive(false);
			} else {
				buttonSetPayments.SetActive(true);
			}

			return info; 
		}
		
		/// <summary>
		/// Keeps only the listed flags, in this fixed order, replacing the previous list; an event
		/// with none of them clears the shown errors.
		/// </summary>
		protected void OnError(List<FiscalPrinter.ErrorFlags> errorFlags) {
			lastFiscalErrorFlags.Clear(); 
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.FMFull)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.FMFull);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.FMAlmostFull)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.FMAlmostFull);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.FMOverFlow)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.FMOverFlow);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.OutOfPaper)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.OutOfPaper);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.OutOfPaperJT)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.OutOfPaperJT);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.RunningOutOfPaper)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.RunningOutOfPaper);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.RunningOutOfPaperJT)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.RunningOutOfPaperJT);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.TimeNotSet)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.TimeNotSet);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.ZeroedMemory)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.ZeroedMemory);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.BadRecordFM)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.BadRecordFM);
			}
			if (errorFlags.Contains(FiscalPrinter.ErrorFlags.ErrorFM)) {
				lastFiscalErrorFlags.Add(FiscalPrinter.ErrorFlags.ErrorFM);
			}
		}

		protected void OnStartScan() {
			buttonRefresh.GetComponentInChildren<Spinner>(true).enabled = true;
			if (refreshTimer != null) {
				refreshTimer.Dispose();
			}
			// Replaces any earlier timer, including the info-refresh one; AddTo disposes the
			// subscription when this component's GameObject is destroyed.
			refreshTimer = Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(_ => { 
				RefreshList(); 
			}); 
			refreshTimer.AddTo(this);
		}

		protected void OnStopScan() {
			buttonRefresh.GetComponentInChildren<Spinner>(true).enabled = false;
			refreshTimer.Dispose();
		}

		/// <summary>
		/// Shared by list and info refresh; starting either one disposes the other, so only the
		/// last shown view keeps updating.
		/// </summary>
		protected IDisposable refreshTimer; 
		protected DateTime lastTime; 
		/// <summary>
		/// Clears the printer and error flags and returns to the device list, where scanning starts
		/// again if the screen is active.
		/// </summary>
		protected void OnDisconnect() {
			dashboardScreen.Refresh(); 
			CancelInvoke("OnConnectTimeout");
			for (int i = 0; i < buttonsParent.childCount; i++) {
				buttonsParent.GetChild(i).gameObject.SetActive(false);
			}
			buttonReconnect.SetActive(true);

			fiscal.printer = null; 
			connecting = false; 
			lastFiscalErrorFlags.Clear();
			ShowList();
		}
		
		/// <summary>
		/// Forgets the saved printer and its sync state before disconnecting, so Reconnect has no
		/// saved device afterwards.
		/// </summary>
		public void ResetLink() {
			deviceManager.data.fiscalInfo = new FiscalPrinter.Info(); 
			deviceManager.Save();
			fiscalPrinterSync.ClearSync(); 
			if (fiscal.printer != null) {
				Disconnect();
			}
			ShowList();
		}

		public void Reconnect() {
			if (fiscal.printer == null) {
				// Builds the device from the saved name and MAC address, so it can reconnect
				// without a scan.
				Connect(new BluetoothDevice(deviceManager.data.fiscalInfo.name, deviceManager.data.fiscalInfo.mac, true));
			}
		}

		protected void ShowInfo() {
			buttonSetDeviceTime.gameObject.SetActive(false);
			listDevices.gameObject.SetActive(false);
			panelInfo.gameObject.SetActive(true);
			buttonRefresh.SetActive(false);
			
			if (refreshTimer != null) {
				refreshTimer.Dispose();
			}
			refreshTimer = Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(_ => {
				RefreshInfo(); 
			});
			refreshTimer.AddTo(this);

			// Each time the panel opens it refreshes timeDiff, which can pull this screen forward
			// if the clock has drifted.
			CheckPrinterTime(); 

			RefreshInfo();
		}

		protected void ShowList() {
			panelInfo.gameObject.SetActive(false);
			listDevices.gameObject.SetActive(true);
			buttonRefresh.SetActive(true);
			// When the screen is not visible it tries the saved printer one second later instead
			// of scanning.
			if (gameObject.activeInHierarchy) {
				StartScan();
			} else {
				Invoke("Reconnect", 1);
			}
		}

		public void StartScan() {
			fiscal.StartScan();
		}

		protected void StopScan() {
			fiscal.StopScan(); 
		}

		public void RefreshList() {
			listDevices.Clear();
			foreach (BluetoothDevice device in fiscal.Devices) {
				listDevices.AddRow().GetComponent<FiscalDeviceRow>().Init(device);
			}
		}

		public void Connect(FiscalDeviceRow deviceRow) {
			if (deviceRow != null) {
				Connect(deviceRow.device);
			}
		}

		public void Connect(BluetoothDevice device) {
			connecting = true; 
			// Cancel disconnects and drops the timeout, so OnConnectTimeout never runs for a
			// cancelled attempt.
			Veil.ShowMessage("Connecting...", 0, Veil.MessageBoxButtons.Cancel, (canceled) => {
				Debug.Log("Canceled"); 
				fiscal.Disconnect(); 
				CancelInvoke("OnConnectTimeout");
				Veil.Hide(0);
			});
			Invoke("OnConnectTimeout", 5);
			fiscal.Connect(device);
		}

		/// <summary>
		/// A set printer means the connect succeeded; otherwise it disconnects and resets the UI by
		/// calling OnDisconnect directly.
		/// </summary>
		protected void OnConnectTimeout() {
			if (fiscal.printer != null) {
				return; 
			}
			connecting = false; 
			CancelInvoke("OnConnectTimeout");
			fiscal.Disconnect(); 
			OnDisconnect(); 
		}

		public void Disconnect() {
			Veil.ShowMessage("Disconnecting...", 3);
			fiscal.Disconnect(); 
		}

		/// <summary>
		/// timeDiff is device time minus printer time in seconds. With the device at 12:00:00 and
		/// the printer at 11:57:30 it is 150, above 120, so the register and reports screens hide,
		/// this one shows and callback gets false.
		/// </summary>
		public void CheckPrinterTime(Action<bool> callback=null) {
			if (fiscal.printer == null) {
				return; 
			}
			DateAndTimeCommand dateCommand = new DateAndTimeCommand(fiscal.printer);
			dateCommand.Finished += (FiscalPrinterCommand command) => { 
				dateCommand = command as DateAndTimeCommand; 
				// The printer can drop while the command runs, so it is checked again before
				// timeDiff is written.
				if (fiscal.printer != null) {
					fiscal.printer.info.timeDiff = (int)(DateTime.Now - dateCommand.date).TotalSeconds;
					if (Mathf.Abs(fiscal.printer.info.timeDiff) > 120) {
						registerScreen.Hide(); 
						reportsScreen.Hide(); 
						transform.parent.gameObject.SetActive(true); 
						Show(); 
						callback?.Invoke(false);  
					}else {
						callback?.Invoke(true); 
					}
					RefreshInfo(); 
				}
			};
			dateCommand.Send();
		}

		/// <summary>
		/// Rechecks the printer clock whenever the application focus changes.
		/// </summary>
		void OnApplicationFocus() {
			CheckPrinterTime(); 
		}

		public void SetPrinterTime() {
			if (fiscal.printer == null) {
				return; 
			}
			// Sets the printer to the device's current time.
			DateAndTimeCommand cmd = new DateAndTimeCommand(fiscal.printer, DateTime.Now);
			cmd.Finished += (FiscalPrinterCommand command) => {
				if (command.success) {
					Veil.ShowMessage("Done!", 1);
				} else {
					if ((command as DateAndTimeCommand).zReportNeeded) {
						Veil.ShowMessage("ZReportNeeded", 3);
					} else {
						Veil.ShowMessage("Printer time was not set!", 3);
					}				
				}
				// Rechecks the clock after either result, so timeDiff and the warning reflect the
				// printer's actual time.
				CheckPrinterTime(); 
			}; 
			cmd.Send(); 
		} 

		public void SetDeviceTime() {
		}
	}
}
