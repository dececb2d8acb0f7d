/*
 * Checks a newly connected fiscal printer against the serial stored on the device and pulls its
 * settings. Each step is an asynchronous command whose Finished handler starts the next one, so
 * results arrive through nested callbacks. Check reads diagnostics first. It then locks the device
 * to this printer on first use after the user confirms and the cloud accepts, or it rejects a
 * printer whose serial differs from the stored one. From there the chain goes on to VAT rates and
 * payment methods. The fiscalPrinter field is set only by Check, so the other methods act on the
 * printer most recently checked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ivy
{
    [Singleton]
    public class FiscalPrinterInfo : MonoBehaviour
    {
        [Singleton] public DeviceManager deviceManager;

        protected FiscalPrinter fiscalPrinter;

        public void Check (FiscalPrinter fiscalPrinter, System.Action<bool> callback = null)
        {
            this.fiscalPrinter = fiscalPrinter;

            DiagnosticInfoCommand diagnosticCmd = new DiagnosticInfoCommand (fiscalPrinter, true);
            diagnosticCmd.Finished += (cmd) => {
                diagnosticCmd = cmd as DiagnosticInfoCommand;
                // A missing serial number is treated as an unsupported printer: the callback gets
                // false and the chain stops.
                if (string.IsNullOrEmpty (diagnosticCmd.serialNo)) {
                    Veil.ShowMessage("The printer is not compatible!", 0, Veil.MessageBoxButtons.OK);
                    if(callback != null) {
                        callback (false);
                    }
                    return;
                }
                if (diagnosticCmd.isReceiptOpen) {
                    // The cancel command is sent without waiting for its reply; the checks below
                    // go on at once.
                    CancelSaleCommand cancelCmd = new CancelSaleCommand (fiscalPrinter);
                    cancelCmd.Send ();
                }
                // An empty stored serial means the device is not yet locked to any printer, so the
                // user must confirm before the lock is made.
                if(string.IsNullOrEmpty(deviceManager.data.fiscalInfo.serial)) {
                    Veil.ShowMessage("Are you sure you want to lock your device to this fiscal printer?", 0, Veil.MessageBoxButtons.YesNo, (bool confirm) => {
                        if (confirm) {
                            // Nothing is saved locally until the cloud accepts the serial. The new
                            // info is then built from the diagnostic reply and the connected
                            // device.
                            SendPrinterSerial (diagnosticCmd.serialNo, (bool success, string msg) => {
	                            if (success) {
	                                fiscalPrinter.info = new FiscalPrinter.Info ();
	                                fiscalPrinter.info.serial = diagnosticCmd.serialNo;
	                                fiscalPrinter.info.memory = diagnosticCmd.fiscalMem;
	                                fiscalPrinter.info.region = (FiscalPrinter.Region)diagnosticCmd.country;
	                                fiscalPrinter.info.mac = fiscalPrinter.device.address;
	                                // A device with no name is stored under a fixed fallback name.
	                                fiscalPrinter.info.name = fiscalPrinter.device.name == null ? "Fiscal Printer" : fiscalPrinter.device.name;

	                                deviceManager.data.fiscalInfo = fiscalPrinter.info;
	                                deviceManager.Save ();

	                                // Only this first-lock path calls FixInvoiceRange. It runs
	                                // alongside the VAT chain, which is the part that receives the
	                                // caller's callback.
	                                GetVatRates (callback);
	                                FixInvoiceRange ();
	                            } else {
	                                Veil.ShowMessage (msg, 0, Veil.MessageBoxButtons.OK, (bool confirm2) => {
                                        if(callback != null) {
                                            callback (false);
                                        }
	                                });
	                            }
	                        });
                        } else {
                            Veil.ShowMessage("Disconnecting...", 2);
                            if(callback != null) {
                                callback (false);
                            }
                        }
                    });
                } else {
                    // A different serial means the device is locked to another printer: the
                    // callback gets false and nothing else is read.
                    if (!diagnosticCmd.serialNo.Equals (deviceManager.data.fiscalInfo.serial)) {
                        Veil.ShowMessage("Your device is locked to another fiscal printer!", 6, Veil.MessageBoxButtons.OK);
                        if(callback != null) {
                            callback (false);
                        }
                        return;
                    }

                    // For an already locked printer, name, MAC and fiscal memory are refreshed
                    // from the current device, but the stored serial stays as it is.
                    deviceManager.data.fiscalInfo.name = fiscalPrinter.device.name;
                    deviceManager.data.fiscalInfo.mac = fiscalPrinter.device.address;
                    deviceManager.data.fiscalInfo.memory = diagnosticCmd.fiscalMem;
                    fiscalPrinter.info = deviceManager.data.fiscalInfo;

                    GetVatRates (callback);
                }
            };
            diagnosticCmd.Send ();
        }

        /// <summary>
        /// Sends a report-text request and a system-parameters request. When the printer reports
        /// its parameters as not set, invoice start and end commands are built from the first two
        /// entries of lineNumbers.
        /// </summary>
        protected void FixInvoiceRange ()
        {
            GetReportTextCommand reportTextCmd = new GetReportTextCommand(fiscalPrinter);
            reportTextCmd.Finished += (cmd) => {

            };
            reportTextCmd.Send();

            SystemParametersCommand sysParameters = new SystemParametersCommand (fiscalPrinter);
            sysParameters.Finished += (cmd) => {
                if (!sysParameters.areSet) {
                    SystemParamsCommand invoiceStartCmd = new SystemParamsCommand (fiscalPrinter);
                    invoiceStartCmd.SetInvoiceStart (sysParameters.lineNumbers[0]);

                    SystemParamsCommand invoiceEndCmd = new SystemParamsCommand (fiscalPrinter);
                    invoiceEndCmd.SetInvoiceEnd (sysParameters.lineNumbers[1]);
                }
            };
            sysParameters.Send ();
        }

        /// <summary>
        /// First reads the printer's EIK, then sends it with the serial and the cloud device id in
        /// a workplace request. The callback gets (true, "") with workplaces stored on success, the
        /// server's message on rejection, or a fixed text when the request fails.
        /// </summary>
        public void SendPrinterSerial (string serial, System.Action<bool, string> callback)
        {
            EikInfoCommand eikCommand = new EikInfoCommand (fiscalPrinter);
            eikCommand.Finished += (cmd2) => {
                Cloud.Request (new WorkplaceRequest ("", serial, (cmd2 as EikInfoCommand).eik, Cloud.deviceId), (bool success, string response) => {
                    if (success) {
                        WorkplaceResponse wr = JsonUtility.FromJson<WorkplaceResponse> (response);
                        if (wr.success) {
                            deviceManager.data.workplaces = wr.devices;
                            if(callback != null) {
                                callback (true, "");
                            }
                        } else {
                            if(callback != null) {
                                callback (false, wr.msg);
                            }
                        }
                    } else {
                        if(callback != null) {
                            callback(false, "Cannot connect to server!");
                        }
                    }
                });
                
            };
            eikCommand.Send ();
        }

        /// <summary>
        /// A strict chain: CPU info, then constants, then day info, then a save, then VAT rates. An
        /// empty CPU reply stops it with false, and later steps start only from the previous step's
        /// handler.
        /// </summary>
        protected void GetOtherInfo (System.Action<bool> callback = null)
        {
            PrinterInfoCommand cpuCommand = new PrinterInfoCommand (fiscalPrinter);
            cpuCommand.Finished += (cmd) => {
                cpuCommand = cmd as PrinterInfoCommand;
                if (string.IsNullOrEmpty (cpuCommand.response)) {
                    Veil.ShowMessage("The printer is not compatible!", 0, Veil.MessageBoxButtons.OK);
                    if(callback != null) {
                        callback (false);
                    }
                    return;
                }
                fiscalPrinter.info.cpu = cpuCommand.cpu;

                GetConstantsCommand constantsCommand = new GetConstantsCommand (fiscalPrinter);
                constantsCommand.Finished += (cmd2) => {
                    constantsCommand = cmd2 as GetConstantsCommand;
                    fiscalPrinter.info.paymentsCount = constantsCommand.paymentsCount;
                    fiscalPrinter.info.operatorsCount = constantsCommand.operatorsCount;

                    DayInfoCommand dayInfoCommand = new DayInfoCommand (fiscalPrinter);
                    dayInfoCommand.Finished += (cmd3) => {
                        dayInfoCommand = cmd3 as DayInfoCommand;
                        fiscalPrinter.info.lastZ = dayInfoCommand.lastZ;
                        fiscalPrinter.info.nextDoc = dayInfoCommand.nextDoc;
                        fiscalPrinter.info.nextInv = dayInfoCommand.nextInv;
                        deviceManager.Save ();

                        GetVatRates (callback);
                    };
                    dayInfoCommand.Send ();
                };
                constantsCommand.Send ();
            };
            cpuCommand.Send ();
        }

        public void GetPaymentMethods (System.Action<bool> callback = null)
        {
            // For the "ro" cloud region, payment methods are not read or programmed, and the
            // callback gets true at once.
            if (Cloud.region.Equals("ro")) {
                if(callback != null) {
                    callback (true);
                }
                return;
            }
            PaymentTypeCommand paymentInfoCommand = new PaymentTypeCommand (fiscalPrinter);
            paymentInfoCommand.Finished += (command) => {
                paymentInfoCommand = command as PaymentTypeCommand;
                fiscalPrinter.info.paymentsSynced = paymentInfoCommand.synced;
                // When the printer's payment types are out of sync, they are reprogrammed, which
                // first needs an operators Z report.
                if (!paymentInfoCommand.synced) {
                    SetPaymentMethods (callback);
                } else {
                    if(callback != null) {
                        callback (true);
                    }
                }
            };
            paymentInfoCommand.Send ();
        }

        /// <summary>
        /// Rate i is compared with the DB record named "vatGroup" + (i + 1); for example, three
        /// rates check vatGroup1 to vatGroup3. Missing records are skipped. If any rate differs,
        /// the DB version goes up, the DB is saved, and all VAT groups are sent to the cloud with
        /// the reply ignored.
        /// </summary>
        protected void GetVatRates (System.Action<bool> callback = null)
        {
            VatRatesCommand vatRates = new VatRatesCommand (fiscalPrinter);
            vatRates.Finished += (cmd) => {
                bool changed = false;
                VatRatesCommand vr = cmd as VatRatesCommand;

                for(int i = 0; i < vr.rates.Count; i++) {
                    VatGroup vat = DB.current.GetRecord<VatGroup> ("vatGroup" + (i + 1));
                    if(vat != null) {
						if (vat.vat != vr.rates[i]) {
							changed = true;
						}
						vat.vat = vr.rates[i];                    
                    }
                }

                if(changed) {
                    DB.current.data.version++;
                    DB.current.Save (null);

                    SyncVatRequest request = new SyncVatRequest(JsonUtility.ToJson (new VatWrapper{ vats = DB.current.GetRecords<VatGroup>(0, 0) }));
                    Cloud.Request (request, (bool success, string response) => {
                    });
                }

                // Payment sync starts without a callback, so the callback(true) below does not
                // wait for it or see whether it failed.
                GetPaymentMethods ();

                if(callback != null) {
                    callback (true);
                }
            };
            vatRates.Send ();
        }

        public void SetPaymentMethods (System.Action<bool> callback = null)
        {
            // Reprogramming starts only if the Z report succeeds, and it begins at index 1, so
            // entry 0 of the name and code tables is not sent from here.
            OperatorsZReport( (bool success) => {
                if (success) {
                    SetPaymentMethod (1, (bool success2) => {
                        if(callback != null) {
                            callback (success2);
                        }
                    });
                } else {
                    if(callback != null) {
                        callback (false);
                    }
                }
            });
        }

        /// <summary>
        /// Sends payment type index, then calls itself for index + 1 until index 4 has succeeded.
        /// Starting at 1, that means four commands for indices 1 to 4. The first reply that is not
        /// synced stops the chain and reports false. An index outside 0 to 4 throws on the array
        /// lookup.
        /// </summary>
        public void SetPaymentMethod (int index, System.Action<bool> callback = null)
        {
            string[] names = new string[] { "В БРОЙ", "С КАРТА", "ВАУЧЕР", "ПО БАНКА", "ДРУГИ" };
            // Each code belongs to the name at the same position in names.
            int[] codes = new int[] { 0, 7, 3, 8, 10 };
            PaymentTypeCommand paymentTypeCommand = new PaymentTypeCommand (fiscalPrinter, index, names[index], codes[index]);
            paymentTypeCommand.Finished += (cmd) => {
                if (!(cmd as PaymentTypeCommand).synced) {
                    fiscalPrinter.info.paymentsSynced = false;
                    if(callback != null) {
                        callback (false);
                    }
                } else {
                    if (index >= 4) {
                        fiscalPrinter.info.paymentsSynced = true;
                        if(callback != null) {
                            callback (true);
                        }
                    } else {
                        SetPaymentMethod (index + 1, callback);
                    }
                }
            };
            paymentTypeCommand.Send ();
        }

        public void OperatorsZReport(System.Action<bool> callback)
        {
            // The callback receives the command's own success flag, as set by the base reply
            // check.
            OperatorReportCommand opReport = new OperatorReportCommand (fiscalPrinter, true);
            opReport.Finished += (cmd) => {
                if(callback != null) {
                    callback (cmd.success);
                }
            };
            opReport.Send ();
        }

        /// <summary>
        /// JsonUtility can only serialize an object at the top level, so the list is wrapped in a
        /// field.
        /// </summary>
        public class VatWrapper
        {
            public List<VatGroup> vats = new List<VatGroup>();
        }
    }
}
